/*
 * Finds and talks to "lab.pid" instruments over connections supplied by CommBase. The static
 * search methods probe each connection with a short-lived identify query. On a match,
 * CreateAndConnect opens a fresh connection, and Connect stores the connection string and reads
 * the identity properties once. ReadMeasData then polls measurement values by name, caching the
 * value layout in _MeasData on the first read. Every instance query goes through Comm, so Connect
 * must succeed first; Disconnect and Dispose close and drop that channel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Lab.Pid.Instrument;

namespace Lab.Pid.Instrument
{
    public class Device : Component
    {
        /// <summary>
        /// Null before Connect and after Disconnect; the _Transmit, _TransmitSafe and _Write
        /// helpers dereference it without a check, so they need an open connection.
        /// </summary>
        public CommBase Comm;

        /// <summary>
        /// Opens its own temporary channel and sends "device ?" with a 100 ms read timeout,
        /// returning the reply parameter, or null if opening or the exchange throws; the using
        /// block disposes the channel in both cases, so the probe never touches Comm.
        /// </summary>
        private static string _Identify(string connection)
        {
            using (CommBase c = CommBase.Create(connection))
            {
                c.ReadTimeout = 100;
                try
                {
                    c.Open();
                    CommMessage rxmessage = new CommMessage("device ?");
                    c.Transmit(rxmessage);
                    // The reply parameter is read back from the same message object that was
                    // passed to Transmit.
                    return rxmessage.Parameter;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Connects to the first port that answers the identify query with "lab.pid"; ports with
        /// other devices are skipped.
        /// </summary>
        private static Device _FindAndConnect()
        {
            List<string> connections = CommBase.Connections;
            foreach (string connection in connections)
            {
                string ident = _Identify(connection);
                if ("lab.pid" == ident)
                    return CreateAndConnect(connection);
            }
            // Reached when no port answered "lab.pid", including when the port list is empty.
            throw new Exception("No device found.");
        }

        /// <summary>
        /// Returns the connection string of the first connection whose identify reply equals ident,
        /// without keeping it open; a null list means all of CommBase.Connections, and no match
        /// throws.
        /// </summary>
        private static string _Find(string ident, IEnumerable<string> connections = null)
        {
            if (connections == null)
                connections = CommBase.Connections;
            foreach (string connection in connections)
            {
                string devid = _Identify(connection);
                // A null ident matches the first connection whose probe failed, because _Identify
                // returns null in that case.
                if (ident == devid)
                    return connection;
            }
            throw new Exception(
                "No device named '" + ident + "' found.");
        }

        /// <summary>
        /// Runs the same search as _Find but connects on the match through CreateAndConnect, which
        /// probes again and accepts only "lab.pid", so a match on any other ident still ends in the
        /// identification mismatch exception.
        /// </summary>
        private static Device _FindAndConnect(
            string ident, IEnumerable<string> connections = null)
        {
            if (connections == null)
                connections = CommBase.Connections;
            foreach (string connection in connections)
            {
                string devid = _Identify(connection);
                if (ident == devid)
                    return CreateAndConnect(connection);
            }
            throw new Exception(
                "No device named '" + ident + "' found.");
        }

        /// <summary>
        /// Scans all connections and returns, in scan order, the connection strings of "lab.pid"
        /// devices, each with a description built from the serial number read over a temporary
        /// connection; both arrays are empty when nothing answers.
        /// </summary>
        public static void FindDevices(
            out string[] connections, out string[] descriptions)
        {
            List<string> allcon = CommBase.Connections;
            var devcon = new List<string>();
            var devdesc = new List<string>();
            foreach (string connection in allcon)
            {
                string devid = _Identify(connection);
                if (devid == null)
                    continue;
                if ("lab.pid" != devid)
                    continue;
                // this is the instrument
                Device device = null;
                try
                {
                    // An exception from CreateAndConnect is not caught here, so it leaves the loop
                    // and FindDevices throws instead of returning the devices found so far.
                    device = CreateAndConnect(connection);
                    devcon.Add(connection);
                    string str = "Lab Pid #{0} found on {1}";
                    string desc =
                        string.Format(str, device.Serialnumber, device.Connection);
                    devdesc.Add(desc);
                }
                finally
                {
                    // Runs on success and failure alike so the temporary connection is closed
                    // before the next port is probed; device is still null when CreateAndConnect
                    // threw.
                    if (device != null)
                    {
                        device.Disconnect();
                        device = null;
                    }
                }
            }
            connections = devcon.ToArray();
            descriptions = devdesc.ToArray();
        }

        /// <summary>
        /// Replaces any existing channel and records connection only after Open succeeds, so a
        /// failed Open keeps the previous Connection value.
        /// </summary>
        public void Connect(string connection)
        {
            if (IsConnected)
                Disconnect();
            Comm = CommBase.Create(connection);
            Comm.Open();
            Connection = connection;
            // _MeasData is not cleared here, so a layout read on an earlier connection stays in
            // use, and a device reporting a different number of values makes _ReadMeasData throw.
            _ReadInformation();
        }

        /// <summary>
        /// Reopens the stored Connection without rereading the identity properties, relying on an
        /// earlier Connect having set Connection.
        /// </summary>
        public void Reconnect()
        {
            if (IsConnected)
                Disconnect();
            Comm = CommBase.Create(Connection);
            Comm.Open();
        }

        /// <summary>
        /// Can be called when not connected: it only closes an open channel but always clears Comm,
        /// then blocks until pending finalizers have run.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected)
            {
                Comm.Close();
            }
            Comm = null;
            GC.WaitForPendingFinalizers();
        }

        public bool IsConnected
        {
            get
            {
                if (Comm == null)
                    return false;
                return Comm.IsOpen;
            }
        }

        /// <summary>
        /// Probes with its own short-lived channel before opening the one the new Device keeps, so
        /// the port is opened twice; a null reply and a reply other than "lab.pid" give different
        /// messages.
        /// </summary>
        public static Device CreateAndConnect(string connection)
        {
            string devid = _Identify(connection);
            if (devid == null)
                throw new Exception(
                    "Device identification failed");
            if ("lab.pid" != devid)
                throw new Exception(
                    "Device identification mismatch");
            Device device = new Device();
            try
            {
                device.Connect(connection);
                return device;
            }
            catch
            {
                // Closes any half-open channel from the failed Connect, then the bare throw
                // rethrows the original exception with its stack trace.
                device.Disconnect();
                device = null;
                GC.WaitForPendingFinalizers();
                throw;
            }
        }

        public Device()
        {
        }

        /// <summary>
        /// Adding to the container lets the container dispose this device, which runs Dispose below
        /// and closes the channel.
        /// </summary>
        public Device(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>
        /// Disconnect runs whether disposing is true or false, so finalization also closes Comm.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Disconnect();
        }

        public string Connection { get; private set; }
        public string DeviceIdent { get; private set; }
        public string DeviceName { get; private set; }
        public string Serialnumber { get; private set; }
        public string Software { get; private set; }
        public string Hardware { get; private set; }

        /// <summary>
        /// Failures on the device, name or serial query propagate to Connect; software and hardware
        /// fall back to "1.00.000" when their query throws.
        /// </summary>
        private void _ReadInformation()
        {
            DeviceIdent = _TransmitSafe("device ?").Parameter;
            DeviceName = _TransmitSafe("name ?").Parameter;
            Serialnumber = _TransmitSafe("serial ?").Parameter;
            try
            {
                Software = _TransmitSafe("software ?").Parameter;
            }
            catch
            {
                Software = "1.00.000";
            }
            try
            {
                Hardware = _TransmitSafe("hardware ?").Parameter;
            }
            catch
            {
                Hardware = "1.00.000";
            }
        }

        // meas
        public double[] ReadMeasData()
        {
            // Returns five values in fixed order: pid.result, response, pid.temp, pid.humid,
            // pid.curraw; a name missing from the layout throws from the MeasRow name indexer, and
            // unparsable text becomes 0.0.
            _ReadMeasData();
            double dc = _MeasData["pid.result"].ValueDouble;
            double volt = _MeasData["response"].ValueDouble;
            double temp = _MeasData["pid.temp"].ValueDouble;
            double humid = _MeasData["pid.humid"].ValueDouble;
            double curr = _MeasData["pid.curraw"].ValueDouble;
            return new double[] { dc, volt, temp, humid, curr };
        }

        /// <summary>
        /// Built once from meas.names and meas.units on the first read; later reads only refresh
        /// values and states.
        /// </summary>
        private MeasRow _MeasData { get; set; }

        private void _ReadMeasData()
        {
            if (_MeasData == null)
            {
                CommMessage txmessage = new CommMessage("meas.names", "?");
                CommMessage rxmessage = _Transmit(txmessage);
                string[] valnames = rxmessage.ParameterAsStringArray;
                txmessage = new CommMessage("meas.units", "?");
                rxmessage = _Transmit(txmessage);
                string[] valunits = rxmessage.ParameterAsStringArray;
                // Names and units pair up by index, since item i is built from valnames[i] and
                // valunits[i] with initial value "0.0" and state "none".
                if (valnames.Length != valunits.Length)
                    throw new Exception("Invalid array length in create meas values.");
                MeasRow row = new MeasRow("meas");
                for (int i = 0; i < valnames.Length; i++)
                {
                    MeasValue value = new MeasValue(valnames[i], "0.0", valunits[i], "none");
                    row.Add(value);
                }
                _MeasData = row;
            }
            CommMessage txmsg = new CommMessage("meas.values", "?");
            CommMessage rxmsg = _Transmit(txmsg);
            string[] valvalues = rxmsg.ParameterAsStringArray;
            txmsg = new CommMessage("meas.states", "?");
            rxmsg = _Transmit(txmsg);
            string[] valstates = rxmsg.ParameterAsStringArray;
            // Both reply arrays must match the cached layout; for example, a cached row of 5 items
            // rejects a values reply with 4 entries.
            if (_MeasData.Count != valvalues.Length)
                throw new Exception("Invalid array length in read meas values.");
            if (_MeasData.Count != valstates.Length)
                throw new Exception("Invalid array length in read meas values.");
            for (int i = 0; i < valvalues.Length; i++)
            {
                // Each item is replaced by an updated copy rather than changed in place, so a
                // MeasValue taken from _MeasData earlier keeps its old value and state.
                MeasValue item = new MeasValue(_MeasData[i]);
                item.Value = valvalues[i];
                item.State = valstates[i];
                _MeasData[i] = item;
            }
        }

        /// <summary>
        /// Sends a copy of message, copies the reply back into the caller's message and also
        /// returns it; the string overloads build the request themselves and leave nothing to
        /// update.
        /// </summary>
        private CommMessage _Transmit(CommMessage message)
        {
            CommMessage txmsg = new CommMessage(message);
            CommMessage rxmsg = new CommMessage();
            Comm.Transmit(txmsg, rxmsg);
            rxmsg.CopyTo(message);
            return rxmsg;
        }

        private CommMessage _Transmit(string message)
        {
            CommMessage txmsg = new CommMessage(message);
            CommMessage rxmsg = new CommMessage();
            Comm.Transmit(txmsg, rxmsg);
            return rxmsg;
        }

        private CommMessage _Transmit(string command, string parameter)
        {
            CommMessage txmsg = new CommMessage(command, parameter);
            CommMessage rxmsg = new CommMessage();
            Comm.Transmit(txmsg, rxmsg);
            return rxmsg;
        }

        private void _Transmit(CommMessage txmessage, CommMessage rxmessage)
        {
            Comm.Transmit(txmessage, rxmessage);
        }

        /// <summary>
        /// Same shapes as the _Transmit overloads but through Comm.TransmitSafe, which
        /// _ReadInformation uses for its identity queries.
        /// </summary>
        private CommMessage _TransmitSafe(CommMessage message)
        {
            CommMessage txmsg = new CommMessage(message);
            CommMessage rxmsg = new CommMessage();
            Comm.TransmitSafe(txmsg, rxmsg);
            rxmsg.CopyTo(message);
            return rxmsg;
        }


        private CommMessage _TransmitSafe(string message)
        {
            CommMessage txmsg = new CommMessage(message);
            CommMessage rxmsg = new CommMessage();
            Comm.TransmitSafe(txmsg, rxmsg);
            return rxmsg;
        }

        private CommMessage _TransmitSafe(string command, string parameter)
        {
            CommMessage txmsg = new CommMessage(command, parameter);
            CommMessage rxmsg = new CommMessage();
            Comm.TransmitSafe(txmsg, rxmsg);
            return rxmsg;
        }

        private void _TransmitSafe(CommMessage txmessage, CommMessage rxmessage)
        {
            Comm.TransmitSafe(txmessage, rxmessage);
        }

        /// <summary>
        /// Sends through Comm.Write with no reply message; the CommMessage overload sends a copy of
        /// message.
        /// </summary>
        private void _Write(string message)
        {
            CommMessage txmsg = new CommMessage(message);
            Comm.Write(txmsg);
        }

        private void _Write(string command, string parameter)
        {
            CommMessage txmsg = new CommMessage(command, parameter);
            Comm.Write(txmsg);
        }

        private void _Write(CommMessage message)
        {
            CommMessage txmsg = new CommMessage(message);
            Comm.Write(txmsg);
        }
    }
}
