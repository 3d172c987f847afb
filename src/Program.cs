/*
 * Serves hardware sensor readings to one named-pipe client at a time. Main opens a
 * LibreHardwareMonitor Computer, and a background thread refreshes it about once a second,
 * rebuilding an XML snapshot string. The snapshot is guarded by a shared lock that the pipe loop
 * also takes when it copies the string for a "readData" request. A "stopServer" request cancels
 * the sampling thread and ends the loop. Main then joins that thread before closing the hardware.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Xml.Linq;
using System.Threading;

using LibreHardwareMonitor.Hardware;

namespace HWServer
{
    class Program
    {
        /// <summary>
        /// Appends one timestamped line to log.txt in the process's current working directory, not
        /// the executable's folder; AppendAllText creates the file if it is missing.
        /// </summary>
        private static void WriteLog(string message)
        {
            string logFilePath = Path.Combine(Directory.GetCurrentDirectory(), "log.txt");

            string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string logEntry = currentDateTime + ": " + message + Environment.NewLine;
            File.AppendAllText(logFilePath, logEntry);
        }

        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private static CancellationToken cancellationToken = cancellationTokenSource.Token;

        /// <summary>
        /// Calls Update on each hardware item and recurses depth-first into its sub-hardware.
        /// Sensors and parameters need no visit because updating the hardware refreshes their
        /// values.
        /// </summary>
        public class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
            }

            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }

        static void Main(string[] args)
        {
            // Without the expected token as the first argument the process exits at once, before
            // touching any hardware or creating the pipe.
            if (args.Length == 0 || args[0] != "EVMETO_HWInfoServer")
            {
                return;
            }

            Computer computer = new Computer
            {
                IsCpuEnabled = true,    //cpu
                IsGpuEnabled = true,    //gpu
                IsMemoryEnabled = true, //内存
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsNetworkEnabled = true,    //网路
                IsStorageEnabled = true     //硬盘
            };
            // Open has to come before the first Accept, which does an initial refresh pass over
            // every enabled hardware group.
            computer.Open();
            UpdateVisitor updateVisitor = new UpdateVisitor();
            computer.Accept(updateVisitor);

            var root = new XElement("Computer");
            // datalock guards both root and strResult; the sampling thread holds it for a whole
            // rebuild, so a reader never sees a half-built document.
            var datalock = new object();
            string strResult = string.Empty;

            // The sampling thread checks this local token, which hides the static field of the
            // same name.
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken cancellationToken = cts.Token;

            Thread csupdateThread = new Thread(() =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    lock (datalock)
                    {
                        // Rebuilding from an empty root each cycle means hardware that is no
                        // longer listed drops out of the snapshot.
                        root.RemoveAll();
                        foreach (IHardware hardware in computer.Hardware)
                        {
                            hardware.Accept(updateVisitor);

                            var hardwareElement = new XElement("Hardware",
                                                    new XAttribute("Name", string.IsNullOrEmpty(hardware.Name) ? "" : hardware.Name),
                                                    new XAttribute("HardwareType", hardware.HardwareType.ToString()));

                            foreach (var sensor in hardware.Sensors)
                            {
                                // A missing reading becomes an empty Value attribute. A present
                                // one is formatted with the current culture, so the decimal
                                // separator depends on the machine's settings.
                                var sensorElement = new XElement("Sensor",
                                                    new XAttribute("Name", string.IsNullOrEmpty(sensor.Name) ? "" : sensor.Name),
                                                    new XAttribute("SensorType", sensor.SensorType.ToString()),
                                                    new XAttribute("Value", sensor.Value.HasValue ? sensor.Value.ToString() : ""));

                                hardwareElement.Add(sensorElement);
                            }

                            // Only one level of sub-hardware is written to the XML, although the
                            // visitor updates deeper levels too.
                            foreach (IHardware subhardware in hardware.SubHardware)
                            {
                                subhardware.Accept(updateVisitor);
                                var subhardwareElement = new XElement("Subhardware",
                                                    new XAttribute("Name", string.IsNullOrEmpty(subhardware.Name) ? "" : subhardware.Name),
                                                    new XAttribute("HardwareType", subhardware.HardwareType.ToString()));

                                foreach (var sensor in subhardware.Sensors)
                                {
                                    var sensorElement = new XElement("Sensor",
                                                        new XAttribute("Name", string.IsNullOrEmpty(sensor.Name) ? "" : sensor.Name),
                                                        new XAttribute("SensorType", sensor.SensorType.ToString()),
                                                        new XAttribute("Value", sensor.Value.HasValue ? sensor.Value.ToString() : ""));

                                    subhardwareElement.Add(sensorElement);
                                }

                                hardwareElement.Add(subhardwareElement);

                            }
                            root.Add(hardwareElement);
                        }
                        // Until the first rebuild stores this string, a client that takes the lock
                        // first receives an empty reply.
                        strResult = root.ToString();
                    }
                    // Cancellation is checked only between cycles, so after Cancel the thread may
                    // finish a rebuild and up to one second of sleep before it exits.
                    Thread.Sleep(1000);
                }
            });
            csupdateThread.Start();

            Encoding utf8 = Encoding.UTF8;
            // Allowing at most one server instance means clients are served one after another, and
            // each connection carries a single request.
            using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("EVMETO_HWInfoServer", PipeDirection.InOut, 1,  PipeTransmissionMode.Byte, PipeOptions.None))
            {
                while (true)
                {
                    pipeServer.WaitForConnection();
                    byte[] bytesFromClient = new byte[1048576];
                    // The command is taken from a single Read of at most 1 MiB. Trim lets
                    // "readData" followed by a newline still match, and any other text gets no
                    // reply, only a disconnect.
                    int length = pipeServer.Read(bytesFromClient, 0, bytesFromClient.Length);
                    string receivedMessage = utf8.GetString(bytesFromClient, 0, length).Trim();
                    if (receivedMessage == "readData")
                    {
                        byte[] response;
                        lock (datalock)
                        {
                            // Only the byte conversion happens inside the lock; the write happens
                            // outside it, so a slow client does not hold up the sampling thread.
                            response = utf8.GetBytes(strResult);
                        }
                        // A client that closes its end before reading the reply breaks the pipe;
                        // only that client loses its answer, and the server goes on to the next.
                        try
                        {
                            pipeServer.Write(response, 0, response.Length);
                            // Waiting for the drain before Disconnect keeps the reply from being
                            // discarded while the client has not read it yet; only Windows pipes
                            // have a drain, a Unix socket keeps the reply readable after the
                            // disconnect.
                            if (OperatingSystem.IsWindows()) pipeServer.WaitForPipeDrain();
                        }
                        catch (IOException)
                        {
                        }
                        // Disconnect returns the pipe to a state where WaitForConnection can
                        // accept the next client.
                        pipeServer.Disconnect();
                    }
                    else if (receivedMessage == "stopServer")
                    {
                        // Cancelling before the reply lets the sampling thread start winding down
                        // while the answer is written.
                        cts.Cancel();
                        byte[] response = utf8.GetBytes("server is exit..");
                        // The server stops even when the client has closed its end before the
                        // answer.
                        try
                        {
                            pipeServer.Write(response, 0, response.Length);
                            if (OperatingSystem.IsWindows()) pipeServer.WaitForPipeDrain();
                        }
                        catch (IOException)
                        {
                        }
                        pipeServer.Disconnect();
                        // Leaving the loop disposes the pipe through the using block, so no
                        // further clients can connect.
                        break;
                    }
                    else
                    {
                        pipeServer.Disconnect();
                    }
                }
            }
            // Join waits for the sampling thread to see the cancellation, which can take up to one
            // sleep period.
            csupdateThread.Join();
            // Releases the hardware access that Open took, once the sampling thread no longer
            // reads it.
            computer.Close();
        }
    }
}
