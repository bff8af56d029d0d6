// Stand-in for the host's syslog data protocols: empty classes whose type names are the commands.
namespace SyslogDataProtocols
{
    public class SyslogStartServer
    {
    }

    public class SyslogStopServer
    {
    }
}
