// The example host: does the host's part, loading, starting and stopping the plug-in.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CollectorProtocols;
using Logic;
using NSESMSettings.NSAdvancedSettings.NSSyslogSettings;
using selmcrmi.ComputersSettings;

// Reads the host settings from the path given as the first argument, or from host.xml beside the
// program, and works on its root element.
XElement host = XDocument.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host.xml")).Root;
XElement syslog = host.Element("syslog");
O_SyslogSettings.Port = (string)syslog.Attribute("port");
O_SyslogSettings.Enabled = (string)syslog.Attribute("enabled");
O_SyslogSettings.TCPPort = (int)syslog.Attribute("tcpPort");
O_SyslogSettings.TCPEnabled = (bool)syslog.Attribute("tcpEnabled");
O_SyslogSettings.EventsToProcess = (string)syslog.Attribute("eventsToProcess");
O_SyslogSettings.TimeOut = (string)syslog.Attribute("timeOut");
O_SyslogSettings.TimeToSleep = (string)syslog.Attribute("timeToSleep");
O_SyslogSettings.OverloadWarning = (string)syslog.Attribute("overloadWarning");
// Each computer element adds one Computer; codepage and schema must be present, since their int
// casts throw on a missing attribute.
ComputersManager.Computers.AddRange(host.Elements("computer").Select(c => new Computer
{
    Address = (string)c.Attribute("address"),
    Name = (string)c.Attribute("name"),
    Codepage = (int)c.Attribute("codepage"),
    Schema = (int)c.Attribute("schema"),
}));
// Only the computer attribute of each white and black element is kept.
LogicProcessor.WhiteList.AddRange(host.Elements("white").Select(c => (string)c.Attribute("computer")));
LogicProcessor.BlackList.AddRange(host.Elements("black").Select(c => (string)c.Attribute("computer")));

SyslogCollectorPlugin.SyslogCollectorPlugin plugin = new SyslogCollectorPlugin.SyslogCollectorPlugin();
ConfigurationObject configuration = new ConfigurationObject();
// Initialize fills the configuration's DataProtocols with the command names that the next line
// prints.
plugin.Initialize(configuration);
Console.WriteLine("Data protocols: " + string.Join(", ", configuration.DataProtocols));
// The tests expect a start to return UInt32.MaxValue; the server keeps listening while the main
// thread waits on the console.
Console.WriteLine("SyslogStartServer: " + plugin.ProcessData("SyslogStartServer", null, false, "SyslogHost", false));
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
// The tests expect the stop to return 0.
Console.WriteLine("SyslogStopServer: " + plugin.ProcessData("SyslogStopServer", null, false, "SyslogHost", false));
plugin.UnInitialize(null);
