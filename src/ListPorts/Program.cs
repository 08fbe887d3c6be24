/*
 * Console entry point that gathers serial devices through ComPortInfo and prints them as indented
 * XML, in the ListPorts shape that EnumPorts deserializes back.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using RelayTimer;
using System.Xml;

namespace ListPorts
{
    class Program
    {
        static void Main(string[] args)
        {
            StringBuilder builder = new StringBuilder();
            ListPorts ports = new ListPorts();
            ports.Infos = ComPortInfo.EnumAllSerialPortsInfo();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            XmlWriter writer = XmlWriter.Create(builder, settings);
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding xsi
            // and xsd declarations to the root element.
            ns.Add(String.Empty, String.Empty);
            XmlSerializer serializer = new XmlSerializer(typeof(ListPorts));
            serializer.Serialize(writer, ports, ns);
            writer.Flush();
            writer.Close();
            Console.Write(builder.ToString());
        }
    }
}
