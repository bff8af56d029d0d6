// Stand-in for the host's selmcrmi library: the list of known computers, the throttle and the
// syslog parse schemas, which are loaded from SyslogSchemas.xml in the program's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace selmcrmi.ComputersSettings
{
    public class Computer
    {
        public string Address;
        public string Name;
        public int Codepage; // 0: none set.
        public int Schema;
    }

    public static class ComputersManager
    {
        public static List<Computer> Computers = new List<Computer>();

        // A computer is found by its address or by its name.
        private static Computer Find(string computer)
        {
            return Computers.Find(c => c.Address == computer || c.Name == computer);
        }

        public static string GetComputerName(string address)
        {
            return Find(address)?.Name;
        }

        public static int GetSyslogParseSchema(string computer)
        {
            return Find(computer)?.Schema ?? 0;
        }

        public static bool ShouldDecodeMBCS(string computer)
        {
            return GetComputerCodepage(computer) != 0;
        }

        public static int GetComputerCodepage(string computer)
        {
            return Find(computer)?.Codepage ?? 0;
        }

        public static bool IsIp(string computer)
        {
            return IPAddress.TryParse(computer, out _);
        }
    }
}

namespace selmcrmi.Performance
{
    public static class PerformanceAdjust
    {
        // The stand-in host sets no throttle, so this only yields.
        public static void Delay()
        {
            Thread.Yield();
        }
    }
}

namespace selmcrmi.SyslogConfig
{
    public class SchemaCollection
    {
        private static readonly Lazy<SchemaCollection> s_instance = new Lazy<SchemaCollection>(() =>
        {
            using (FileStream file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "SyslogSchemas.xml")))
            {
                return (SchemaCollection)new XmlSerializer(typeof(SchemaCollection)).Deserialize(file);
            }
        });

        // Loaded once; throws where the file is missing or bad.
        public static SchemaCollection Instance
        {
            get { return s_instance.Value; }
        }

        public List<SyslogParseSchema> Schemas = new List<SyslogParseSchema>();
    }

    public class SyslogParseSchema
    {
        public string SchemaName;
        public List<Format> Formats = new List<Format>();
        public List<Field> Fields = new List<Field>();
    }

    public class Format
    {
        public string PriorityRegex; // Against "facility.severity".
        public string Regex;
    }

    public class Field
    {
        public string Name; // The column.
        public TypeCode Type;
        public string GroupName; // The regex group.
    }
}
