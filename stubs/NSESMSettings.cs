// Stand-in for the host's syslog settings: static and settable, holding the usual values until set.
namespace NSESMSettings.NSAdvancedSettings.NSSyslogSettings
{
    public static class O_SyslogSettings
    {
        public static int TCPPort = 514;
        public static bool TCPEnabled = false;
        public static string Port = "514";
        public static string Enabled = "1";
        public static string EventsToProcess = "1000";
        public static string TimeOut = "3000";
        public static string TimeToSleep = "1000";
        public static string OverloadWarning = "102400";
    }
}
