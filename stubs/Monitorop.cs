// Stand-in for the host's monitor: a notice is written to standard output, one line each.
using System;

namespace Monitorop.MonitorData
{
    public enum MessageSource { Workstation, Log }

    public enum MessageType { Log, Informational, Alert }

    public class Message
    {
        public string JobId;
        public string LogName;
        public string Machine;
        public string MessageText;
        public MessageSource Source;
        public DateTime TimeStamp;
        public MessageType Type;
    }
}

namespace Monitorop
{
    public static class MonitorDataManager
    {
        public static void AddNotificationObject(MonitorData.Message message)
        {
            Console.WriteLine("NOTICE {0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} job={4} machine={5}: {6}", message.TimeStamp, message.Type,
                message.Source, message.LogName, message.JobId, message.Machine, message.MessageText);
        }
    }
}
