/*
 * Tests a serial-port listing. Each test writes tab-separated device lines (class identifier, port
 * name, friendly name) to a temp file named by SERIAL_DEVICES. It then checks what ComPortInfo,
 * ListPorts.EnumPorts or the ListPorts.exe process reports. The variable and the current directory
 * are process-wide, so every test shares them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RelayTimer;
using Xunit;

namespace ListPorts.Tests
{
    // One class: every test sets SERIAL_DEVICES, the device table that the Windows stand-in reads.
    public class ListPortsTests
    {
        /// <summary>
        /// First field of a device line; the expected results list lines carrying ComPort before
        /// those carrying Modem.
        /// </summary>
        const string ComPort = "86e0d1e0-8089-11d0-9ce4-08003e301f73";
        const string Modem = "2C7089AA-2E0E-11D1-B114-00C04FC2AAE4";
        static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Each call writes a fresh temp file and repoints the variable, which child processes
        /// started afterwards inherit.
        /// </summary>
        static void Devices(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("SERIAL_DEVICES", path);
        }

        /// <summary>
        /// Joins port and friendly name with "|" so one array comparison checks both fields in
        /// order.
        /// </summary>
        static string[] Pairs(SerialDeviceInfo[] infos)
        {
            return infos.Select(i => i.PortName + "|" + i.FriendName).ToArray();
        }

        [Fact]
        public void ProgramPrintsIndentedXml()
        {
            // The friendly name already holds "(COM3)", so it is printed unchanged.
            Devices(ComPort + "\tCOM3\tUSB Serial Port (COM3)");
            ProcessStartInfo start = new ProcessStartInfo("mono", "ListPorts.exe");
            start.WorkingDirectory = OutputFolder;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            using (Process proc = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe. The expected text has no trailing newline and is compared exactly.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(string.Join(Environment.NewLine,
                    "<?xml version=\"1.0\" encoding=\"utf-16\"?>",
                    "<ListPorts>",
                    "  <Infos>",
                    "    <SerialDeviceInfo>",
                    "      <FriendName>USB Serial Port (COM3)</FriendName>",
                    "      <PortName>COM3</PortName>",
                    "    </SerialDeviceInfo>",
                    "  </Infos>",
                    "</ListPorts>"), output);
            }
        }

        [Fact]
        public void EnumPortsReadsListPortsExeAndIsEmptyWithoutIt()
        {
            Devices(ComPort + "\tCOM3\tUSB Serial Device", Modem + "\tCOM4\tModem");
            string before = Directory.GetCurrentDirectory();
            try
            {
                // EnumPorts finds ListPorts.exe through the current directory, so the test moves
                // there and restores the old directory in finally.
                Directory.SetCurrentDirectory(OutputFolder);
                Assert.Equal(new[] { "COM3|USB Serial Device (COM3)", "COM4|Modem (COM4)" },
                    Pairs(ListPorts.EnumPorts()));

                // More XML than a pipe holds: ListPorts.exe must not block writing it.
                Devices(Enumerable.Range(1, 1000).Select(n => ComPort + "\tCOM" + n + "\tPort").ToArray());
                // Runs on a task so a hang fails the 30-second wait rather than stalling the test
                // run.
                var many = System.Threading.Tasks.Task.Run(() => ListPorts.EnumPorts());
                Assert.True(many.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(1000, many.Result.Length);

                // The temp folder holds no ListPorts.exe, so the result is an empty array, not an
                // exception.
                Directory.SetCurrentDirectory(Path.GetTempPath());
                Assert.Empty(ListPorts.EnumPorts());
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        [Fact]
        public void EnumAllSerialPortsInfoListsComPortsThenModems()
        {
            // Covers a port in both classes, an empty port name, a name already containing its
            // port in other case, an empty name and a path-style port.
            Devices(
                Modem + "\tCOM3\tStandard Modem",
                ComPort + "\tCOM3\tUSB Serial Device",
                ComPort + "\t\tNo Port Device",
                ComPort + "\tCOM4\tusb serial port (com4)",
                ComPort + "\tCOM6\t",
                ComPort + "\t/dev/serial/by-id/usb-FTDI_FT232R-if00\tFTDI");

            // The empty-port line is dropped, and "usb serial port (com4)" keeps its form since it
            // contains COM4 ignoring case. The empty name becomes " (COM6)", and the Modem COM3
            // comes after all ComPort entries.
            Assert.Equal(new[]
            {
                "COM3|USB Serial Device (COM3)",
                "COM4|usb serial port (com4)",
                "COM6| (COM6)",
                "/dev/serial/by-id/usb-FTDI_FT232R-if00|FTDI (/dev/serial/by-id/usb-FTDI_FT232R-if00)",
                "COM3|Standard Modem (COM3)",
            }, Pairs(ComPortInfo.EnumAllSerialPortsInfo()));
        }

        [Fact]
        public void EnumSerialPortsReturnsTheNamesInOrder()
        {
            Devices(Modem + "\tCOM1\tModem", ComPort + "\tCOM7\tPort", ComPort + "\tCOM2\tPort");

            // ComPort names come first in file order, then the Modem name, so COM1 is last.
            Assert.Equal(new[] { "COM7", "COM2", "COM1" }, ComPortInfo.EnumSerialPorts());
        }
    }
}
