/*
 * Tests Device against StandIn pseudo-terminals: identity reading, version fallback and refusal,
 * connect, disconnect and reconnect, and reading measured values by name. A second class lists and
 * finds USB devices through the FTD2XX_DEVICES list that the FTDI driver class reads on each call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Lab.Pid.Instrument;
using LabPid;

namespace Lab.Pid.Instrument.Tests
{
	public class DeviceTests
	{
		/// <summary>
		/// The four meas.* answers are parallel lists matched by position. Their names are in a
		/// different order from the order ReadMeasData returns, so the test shows that values are
		/// picked by name.
		/// </summary>
		public static readonly string[] Answers = {
			"device=lab.pid", "name=Bench", "serial=4711", "software=2.01.003", "hardware=1.02.000",
			"meas.names=pid.curraw;pid.humid;pid.temp;response;pid.result",
			"meas.units=nA;%rH;°C;V;ppm",
			"meas.values=1234;41;23.5;0.5;1.25",
			"meas.states=ok;ok;ok;ok;ok" };

		#region connect

		[Fact]
		public void CreateAndConnectReadsIdentity()
		{
			using (StandIn standin = new StandIn("COM_ident", Answers))
			using (Device device = Device.CreateAndConnect(standin.Link))
			{
				Assert.Equal(new[] { "COM_ident", "lab.pid", "Bench", "4711", "2.01.003", "1.02.000" },
					new[] { device.Connection, device.DeviceIdent, device.DeviceName, device.Serialnumber, device.Software, device.Hardware });
			}
		}

		[Fact]
		public void CreateAndConnectFallsBackOrRefuses()
		{
			// Take(3) keeps only device, name and serial, so the missing software and hardware
			// answers fall back to "1.00.000". A device answering "other" is refused as a
			// mismatch. A connection with no link at all fails identification.
			using (StandIn standin = new StandIn("COM_old", Answers.Take(3).ToArray()))
			using (Device device = Device.CreateAndConnect(standin.Link))
			{
				Assert.Equal("1.00.000", device.Software);
				Assert.Equal("1.00.000", device.Hardware);
			}
			using (StandIn standin = new StandIn("COM_other", "device=other"))
			{
				Exception ex = Assert.Throws<Exception>(() => Device.CreateAndConnect(standin.Link));
				Assert.Equal("Device identification mismatch", ex.Message);
			}
			Exception none = Assert.Throws<Exception>(() => Device.CreateAndConnect("COM_nothing"));
			Assert.Equal("Device identification failed", none.Message);
		}

		[Fact]
		public void ConnectReconnectDisconnect()
		{
			using (StandIn standin = new StandIn("COM_link", Answers))
			{
				// The Device is added to a Container. Disposing the container is enough to leave
				// it disconnected. Reconnect reuses the connection from the earlier Connect and
				// reads the identity again.
				Container container = new Container();
				Device device = new Device(container);
				device.Connect(standin.Link);
				Assert.True(device.IsConnected);
				device.Disconnect();
				Assert.False(device.IsConnected);
				device.Reconnect();
				Assert.True(device.IsConnected);
				Assert.Equal("Bench", device.DeviceName);
				container.Dispose();
				Assert.False(device.IsConnected);
			}
		}

		#endregion
		#region meas

		[Fact]
		public void ReadMeasDataPicksValuesByName()
		{
			using (StandIn standin = new StandIn("COM_meas", Answers))
			using (Device device = Device.CreateAndConnect(standin.Link))
			{
				// Names and values are paired by position and then returned as pid.result,
				// response, pid.temp, pid.humid and pid.curraw.
				Assert.Equal(new double[] { 1.25, 0.5, 23.5, 41, 1234 }, device.ReadMeasData());
			}
		}

		[Fact]
		public void ReadMeasDataRejectsValueListOfOtherLength()
		{
			// Four values against five names is rejected instead of being paired up partly.
			string[] answers = Answers.Select(a => a.StartsWith("meas.values=") ? "meas.values=1;2;3;4" : a).ToArray();
			using (StandIn standin = new StandIn("COM_short", answers))
			using (Device device = Device.CreateAndConnect(standin.Link))
			{
				Exception ex = Assert.Throws<Exception>(() => device.ReadMeasData());
				Assert.Equal("Invalid array length in read meas values.", ex.Message);
			}
		}

		#endregion
	}

	/// <summary>
	/// Sets FTD2XX_DEVICES, the stand-in driver's device list, so these tests run one at a time.
	/// </summary>
	public class UsbDeviceListTests
	{
		[Fact]
		public void ConnectionsListUsbDevices()
		{
			// One entry in the form "locid,description,serialnumber,path" is listed as "USB" plus
			// its location id. The path is not opened here. The finally block unsets the variable
			// so that later tests see no USB devices.
			Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "5900101,Lab Pid,LP4711,/some/tty");
			try
			{
				Assert.Contains("USB5900101", CommBase.Connections);
				Assert.Equal(new[] { "USB5900101" }, CommUsb.GetActiveConnectionsByDescription("Lab Pid"));
				Assert.Equal(new[] { "USB5900101" }, CommUsb.GetActiveConnectionsBySerialnumber("LP4711"));
				Assert.Empty(CommUsb.GetActiveConnectionsBySerialnumber("LP0000"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
			}
		}

		[Fact]
		public void FindDevicesOverUsb()
		{
			using (StandIn standin = new StandIn("COM_usb", DeviceTests.Answers))
			using (StandIn other = new StandIn("COM_usbother", "device=other"))
			{
				// Of the two entries, only the device that identifies as lab.pid is kept. Its
				// description combines the USB description, "#", the serial number and the
				// connection.
				Environment.SetEnvironmentVariable("FTD2XX_DEVICES",
					"5900101,Lab Pid,LP4711," + standin.Link + ";5900102,Other,X1," + other.Link);
				try
				{
					// StandIn itself holds the slave open, so the count is at least one. An equal
					// count afterwards shows that FindDevices closed every channel it opened.
					int open = OpenDescriptors(standin.SlaveName);
					string[] connections;
					string[] descriptions;
					Device.FindDevices(out connections, out descriptions);
					Assert.Equal(new[] { "USB5900101" }, connections);
					Assert.Equal(new[] { "Lab Pid #4711 found on USB5900101" }, descriptions);
					Assert.Equal(open, OpenDescriptors(standin.SlaveName));
				}
				finally
				{
					Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
				}
			}
		}

		private static int OpenDescriptors(string path)
		{
			// Each entry under /proc/self/fd is a link to a file the process has open. The number
			// of entries whose target is the given path is the number of open descriptors on it.
			return Directory.GetFiles("/proc/self/fd").Count(fd => path == new FileInfo(fd).LinkTarget);
		}
	}
}
