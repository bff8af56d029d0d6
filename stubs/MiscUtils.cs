// Stand-in for the host's synchronization helpers: a named mutex held, not owned, while the object lives.
using System.Threading;

namespace MiscUtils.Sync
{
    public static class MutexNames
    {
        public const string SYSLOG_SERVER_UDP = "SyslogServerUDP";
        public const string SYSLOG_SERVER_TCP = "SyslogServerTCP";
    }

    public class SafeMutex
    {
        private readonly Mutex m_mutex;

        public SafeMutex(string name)
        {
            m_mutex = new Mutex(false, name);
        }
    }
}
