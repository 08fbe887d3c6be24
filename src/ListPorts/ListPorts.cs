/*
 * Lists serial ports by running ListPorts.exe as a hidden child process and deserializing the XML
 * it prints to standard output into a ListPorts object, whose Infos array is returned.
 */
using System;
using System.Xml.Serialization;
using RelayTimer;
using System.Diagnostics;
using System.Xml;

namespace ListPorts
{
    public class ListPorts
    {
        public SerialDeviceInfo[] Infos;

        public static SerialDeviceInfo[] EnumPorts()
        {
            ListPorts ports = new ListPorts();
            try
            {
                // Set before anything can throw, so a failed start or unreadable output returns
                // this empty array, because the catch below swallows every exception.
                ports.Infos = new SerialDeviceInfo[0];
                Process proc = new Process();
                proc.StartInfo = new ProcessStartInfo("ListPorts.exe");
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.Start();

                XmlReader reader = XmlReader.Create(proc.StandardOutput);
                XmlSerializer serializer = new XmlSerializer(typeof(ListPorts));
                ports = (ListPorts)serializer.Deserialize(reader);
                // Waits for exit only after reading stdout, so a list larger than the pipe buffer
                // cannot block the tool while it writes.
                proc.WaitForExit();
            }
            catch (Exception) {}
            return ports.Infos;
        }

    }
}
