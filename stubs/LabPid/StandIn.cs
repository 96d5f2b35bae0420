// Stand-in for the "lab.pid" measuring instrument, a device that is not attached here. It sits
// behind a pseudo-terminal, reads the library's frames and answers "COMMAND ?" with the value given
// as COMMAND=VALUE on its command line; anything else is answered with the command "error".
// Usage: LabPid LINK COMMAND=VALUE...   (LINK, e.g. COM7, becomes a symbolic link to the terminal)
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Lab.Pid.Instrument;

namespace LabPid
{
	/// <summary>
	/// Answers on a pseudo-terminal until disposed.
	/// </summary>
	public class StandIn : IDisposable
	{
		#region libc

		[StructLayout(LayoutKind.Sequential)]
		private struct PollFd
		{
			public int Fd;
			public short Events;
			public short REvents;
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)]
		private static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int unlockpt(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int open(string path, int flags);
		[DllImport("libc", SetLastError = true)]
		private static extern int close(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern nint read(int fd, byte[] buffer, nint count);
		[DllImport("libc", SetLastError = true)]
		private static extern nint write(int fd, byte[] buffer, nint count);
		[DllImport("libc", SetLastError = true)]
		private static extern int poll(ref PollFd fds, nuint count, int timeout);
		[DllImport("libc", SetLastError = true)]
		private static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc", SetLastError = true)]
		private static extern void cfmakeraw(byte[] termios);
		[DllImport("libc", SetLastError = true)]
		private static extern int tcsetattr(int fd, int action, byte[] termios);

		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;
		private const short POLLIN = 1;

		#endregion
		#region private

		private readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
		private readonly int Master;
		private readonly int Slave;
		private readonly Thread Worker;
		private volatile bool Stopped;

		private void Serve()
		{
			List<byte> frame = new List<byte>();
			byte[] buffer = new byte[256];
			while (false == Stopped)
			{
				PollFd fd = new PollFd { Fd = Master, Events = POLLIN };
				if (1 > poll(ref fd, 1, 100))
					continue;
				int count = (int)read(Master, buffer, buffer.Length);
				for (int i = 0; i < count; i++)
				{
					if (CommMessage.StartCharacter == buffer[i])
						frame.Clear();
					frame.Add(buffer[i]);
					if (CommMessage.StopCharacter != buffer[i])
						continue;
					byte[] answer = CommMessage.FormatBuffer(Answer(frame.ToArray()));
					write(Master, answer, answer.Length);
					frame.Clear();
				}
			}
		}
		private CommMessage Answer(byte[] frame)
		{
			try
			{
				CommMessage rx = CommMessage.ParseBuffer(frame);
				string value;
				if ("?" == rx.Parameter && Answers.TryGetValue(rx.Command, out value))
					return new CommMessage(rx.Command, value);
			}
			catch (FormatException) { }
			return new CommMessage("error", string.Empty);
		}

		#endregion
		#region Constructor

		/// <summary>
		/// Opens a pseudo-terminal, links it at link (an old link is replaced) and starts answering.
		/// </summary>
		public StandIn(string link, params string[] answers)
		{
			foreach (string pair in answers)
			{
				int index = pair.IndexOf('=');
				Answers[pair.Substring(0, index)] = pair.Substring(index + 1);
			}
			Master = posix_openpt(O_RDWR | O_NOCTTY);
			if (0 > Master || 0 != grantpt(Master) || 0 != unlockpt(Master))
				throw new IOException("Pseudo-terminal not available (errno " + Marshal.GetLastWin32Error() + ")");
			SlaveName = Marshal.PtrToStringAnsi(ptsname(Master));
			// Holding the slave open keeps the terminal alive while the library opens and closes it.
			Slave = open(SlaveName, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(Slave, termios);
			cfmakeraw(termios);
			tcsetattr(Slave, 0, termios);
			Link = link;
			File.Delete(Link);
			File.CreateSymbolicLink(Link, SlaveName);
			Worker = new Thread(Serve) { IsBackground = true };
			Worker.Start();
		}

		public string Link { get; private set; }
		public string SlaveName { get; private set; }

		public void Dispose()
		{
			Stopped = true;
			Worker.Join();
			close(Slave);
			close(Master);
			File.Delete(Link);
		}

		#endregion
		#region Main

		public static int Main(string[] args)
		{
			if (1 > args.Length)
			{
				Console.Error.WriteLine("Usage: LabPid LINK COMMAND=VALUE...");
				return 1;
			}
			using (StandIn standin = new StandIn(args[0], args[1..]))
			{
				Console.WriteLine("lab.pid stand-in on " + standin.Link + " -> " + standin.SlaveName);
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}

		#endregion
	}
}
