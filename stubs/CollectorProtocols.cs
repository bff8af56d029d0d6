// Stand-in for the host's plug-in contract library: the interface that the collector service calls
// a plug-in through, and the configuration object that a plug-in adds its data protocol names to.
using System.Collections.Generic;

namespace CollectorProtocols
{
    public interface IPluginInterface
    {
        ulong Initialize(object initializeObject);
        ulong UnInitialize(object uninitializeObject);
        object ProcessData(string dataProtocol, object inputObject, bool expectResults, string senderName, bool sync);
    }

    public class ConfigurationObject
    {
        public List<string> DataProtocols = new List<string>();
    }
}
