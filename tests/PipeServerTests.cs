/*
 * Runs the built HWServer program as a separate dotnet process and drives it through its named
 * pipe, as a user would. Each test starts a server, sends commands as UTF-8 bytes and reads the
 * reply until the server closes its end. It then checks the reply text, whether the process exits
 * and its exit code. The server field keeps the test's process so that Dispose can kill it after
 * the test. Every test uses the same pipe name, so only one server may be listening at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace HWServer.Tests
{
    // Starts the built program as its own process, as a user does, and talks to it over its pipe.
    public class PipeServerTests : IDisposable
    {
        private Process server;

        private static Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The program's DLL is expected beside the test assembly; any extra arguments are
            // passed after it.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HWServer.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            return Process.Start(info);
        }

        private static string Send(string command, int connectTimeout = 20000)
        {
            using var client = new NamedPipeClientStream(".", "EVMETO_HWInfoServer", PipeDirection.InOut);
            // Connect throws TimeoutException when no server pipe appears within the timeout,
            // which the last test relies on.
            client.Connect(connectTimeout);
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            client.Write(bytes, 0, bytes.Length);
            using var reader = new StreamReader(client, Encoding.UTF8);
            // ReadToEnd returns only once the server closes its end, so a command the server
            // leaves unanswered yields an empty string.
            return reader.ReadToEnd();
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
            {
                // Waits for the killed server to be gone, so the next test's client cannot still
                // reach its socket.
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void ReadDataAnswersSnapshotOfCpuAndMemoryTwiceInARow()
        {
            server = Start("EVMETO_HWInfoServer");
            for (int i = 0; i < 2; i++)
            {
                // The second request ends in a newline, which the server trims away.
                XElement root = XElement.Parse(Send(i == 0 ? "readData" : "readData\n"));
                Assert.Equal("Computer", root.Name.LocalName);
                foreach (string type in new[] { "Cpu", "Memory" })
                {
                    XElement hardware = root.Elements("Hardware").Single(h => (string)h.Attribute("HardwareType") == type);
                    Assert.NotEmpty(hardware.Elements("Sensor"));
                    // float.Parse throws on a value that is not a number in the current culture,
                    // which fails the test.
                    Assert.All(hardware.Elements("Sensor"), s => float.Parse((string)s.Attribute("Value"), CultureInfo.CurrentCulture));
                }
            }
        }

        [Fact]
        public void StopServerAnswersAndProcessExitsWithZero()
        {
            server = Start("EVMETO_HWInfoServer");
            // The reply must match this exact text, including the two trailing dots.
            Assert.Equal("server is exit..", Send("stopServer"));
            Assert.True(server.WaitForExit(10000));
            Assert.Equal(0, server.ExitCode);
        }

        [Fact]
        public void ClientsClosingBeforeTheReplyLeaveServerServingAndStopping()
        {
            server = Start("EVMETO_HWInfoServer");
            // Each client closes its end right after its command, so the reply meets a broken pipe.
            foreach (string command in new[] { "readData", "readData", "readData", "stopServer" })
            {
                using var client = new NamedPipeClientStream(".", "EVMETO_HWInfoServer", PipeDirection.InOut);
                client.Connect(20000);
                client.Write(Encoding.UTF8.GetBytes(command));
            }
            Assert.True(server.WaitForExit(10000));
            Assert.Equal(0, server.ExitCode);
        }

        [Fact]
        public void UnknownCommandGetsNoAnswerAndServerGoesOn()
        {
            server = Start("EVMETO_HWInfoServer");
            Assert.Equal("", Send("hello"));
            Assert.StartsWith("<Computer>", Send("readData"));
        }

        [Fact]
        public void WithoutStartArgumentExitsAtOnceAndOpensNoPipe()
        {
            server = Start();
            Assert.True(server.WaitForExit(10000));
            Assert.Equal(0, server.ExitCode);
            // A 500 ms timeout keeps the test short, since no pipe is ever expected to open.
            Assert.Throws<TimeoutException>(() => Send("readData", 500));
        }
    }
}
