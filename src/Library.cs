/*
 * Exposes an Initialize method whose empty body does nothing.
 */
namespace Lab.Pid.Instrument
{
	public static class Library
	{
		public static void Initialize()
		{
		}
	}
}
