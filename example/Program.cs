/*
 * Connects to a lab.pid device, either by the connection given as the first argument or by the
 * first connection that Device.FindDevices returns, then prints its identity fields and five
 * measured values and disconnects. Any exception, including an empty device list, prints its
 * message and ends the program with exit code 1.
 */
using System;
using Lab.Pid.Instrument;

namespace Lab.Pid.Instrument.Example
{
	/// <summary>
	/// Connects to a lab.pid instrument, prints its identity and one reading, then disconnects.
	/// Usage: Example [CONNECTION]   (COM7, USB5900101, ...; without one, the first device found)
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				Device device;
				if (0 < args.Length)
				{
					device = Device.CreateAndConnect(args[0]);
				}
				else
				{
					string[] connections;
					string[] descriptions;
					// Both arrays are filled. The descriptions are printed before the empty check,
					// so they are shown even when the program then fails.
					Device.FindDevices(out connections, out descriptions);
					foreach (string description in descriptions)
						Console.WriteLine(description);
					if (0 == connections.Length)
						throw new Exception("No device found.");
					device = Device.CreateAndConnect(connections[0]);
				}
				Console.WriteLine("Connection  : " + device.Connection);
				Console.WriteLine("DeviceIdent : " + device.DeviceIdent);
				Console.WriteLine("DeviceName  : " + device.DeviceName);
				Console.WriteLine("Serialnumber: " + device.Serialnumber);
				Console.WriteLine("Software    : " + device.Software);
				Console.WriteLine("Hardware    : " + device.Hardware);
				// Values come back in a fixed order chosen by name, not in the device's list
				// order. With the names "pid.curraw;pid.humid;pid.temp;response;pid.result" and
				// the values "1234;41;23.5;0.5;1.25", the result is {1.25, 0.5, 23.5, 41, 1234}.
				double[] values = device.ReadMeasData();
				Console.WriteLine("Result      : " + values[0] + "  (PID reading)");
				Console.WriteLine("Response    : " + values[1] + "  (sensor response)");
				Console.WriteLine("Temperature : " + values[2]);
				Console.WriteLine("Humidity    : " + values[3]);
				Console.WriteLine("Raw current : " + values[4] + "  (sensor current, uncorrected)");
				device.Disconnect();
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
