/*
 * Acts as a plug-in that, when initialized, adds two data protocol names, one for starting and one
 * for stopping the syslog server, to the configuration object it is given. ProcessData then acts
 * on those names. A start request reloads the syslog settings. If TCP or UDP is enabled, it posts
 * a startup notification and asks the shared CollectorEngine to listen on the configured ports. A
 * stop request posts a shutdown notification and stops the engine. Exceptions inside ProcessData
 * are logged and swallowed, so callers learn the outcome only from the return code.
 */
using System;
using SyslogDataProtocols;
using CollectorProtocols;

namespace SyslogCollectorPlugin
{
    /// <summary>
    /// Syslog collector plug-in major functionality class
    /// </summary>
    public class SyslogCollectorPlugin : IPluginInterface
    {
        #region Members

        /// <summary>
        /// The settings fields are filled only by LoadSettings or the public setters, so they hold
        /// zero or false until the first start request arrives.
        /// </summary>
        private int m_udpPort;
        private int m_tcpPort;
        private bool m_udpEnabled;
        private bool m_tcpEnabled;
        private int m_sleepTime;
        private int m_timeOut;
        private int m_eventsToProcess;
        private int m_overloadWarning;
        /// <summary>
        /// One engine instance is created with the plug-in and reused across start and stop
        /// requests, so IsListening reflects any earlier start.
        /// </summary>
        private CollectorEngine m_collectorEngine = new CollectorEngine();

        #endregion

        #region IPluginInterface implementation

        /// <summary>
        /// Initialize the plug-in.
        /// </summary>
        /// <param name="initializeObject">The configuration object that receives the supported data protocols.</param>
        /// <returns>Zero at the end of execution.</returns>
        public ulong Initialize(object initializeObject)
        {
            LANDETROLog.LogInfo("Initializing syslog plugin.");
            // A non-null argument of another type makes the cast throw InvalidCastException, and
            // nothing here catches it.
            ConfigurationObject configurationObject = (ConfigurationObject)initializeObject;

            // Add to dataprotocols a start server protocol
            configurationObject.DataProtocols.Add(typeof(SyslogStartServer).Name);

            // Add to dataprotocols a stop server protocol
            configurationObject.DataProtocols.Add(typeof(SyslogStopServer).Name);

            return 0;
        }

        /// <summary>
        /// UnInitialize the plug-in.
        /// </summary>
        /// <param name="uninitializeObject">Not used parameter.</param>
        /// <returns>Zero at the end of execution.</returns>
        public ulong UnInitialize(object uninitializeObject)
        {
            return 0;
        }

        /// <summary>
        /// Processes data from data protocol.
        /// </summary>
        /// <param name="dataProtocol">The name of the data protocol.</param>
        /// <param name="inputObject">Not used parameter.</param>
        /// <param name="expectResults">Not used parameter.</param>
        /// <param name="senderName">Not used parameter.</param>
        /// <param name="sync">Not used parameter.</param>
        /// <returns>Zero after a stop server request, otherwise UInt32.MaxValue.</returns>
        public object ProcessData(string dataProtocol, object inputObject, bool expectResults, string senderName, bool sync)
        {
            // The default result means "not stopped": UInt32.MaxValue widened to ulong
            // (4294967295) and boxed as object. Start requests, unrecognized protocol names and
            // any caught exception all return it.
            ulong returnValue = UInt32.MaxValue;
            try
            {
                LANDETROLog.LogInfo("Syslog process data.");

                // Read incoming message type
                if (dataProtocol == typeof(SyslogStartServer).Name)
                {
                    LANDETROLog.LogInfo("Executing start server.");
                    // Settings are reread on every start request. If a setting is non-numeric,
                    // Int32.Parse throws and the catch below logs it, so the engine is not started
                    // and any properties assigned before the failing one keep their new values.
                    LoadSettings();

                    // When both transports are disabled, the request does nothing further and
                    // still returns UInt32.MaxValue.
                    Boolean canRun = TcpEnabled || UdpEnabled;
                    LANDETROLog.LogInfo("Syslog configuration loaded.");

                    if (canRun)
                    {
                        LANDETROLog.LogInfo("Starting syslog server.");
                        // The startup notification is skipped when the engine is already
                        // listening, so a repeated start posts no second message, but
                        // StartListening is still called.
                        if (!m_collectorEngine.IsListening)
                        {
                            SendStartupMessage();
                        }

                        LANDETROLog.LogInfo("Initializing and starting server");
                        m_collectorEngine.StartListening(UdpEnabled, UdpPort, TcpEnabled, TcpPort);
                    }
                }
                else if (dataProtocol == typeof(SyslogStopServer).Name)
                {
                    LANDETROLog.LogInfo("Executing stop server.");
                    // The shutdown notification is posted before stopping, whether or not the
                    // engine was listening.
                    SendShutdownMessage();
                    m_collectorEngine.StopListening();
                    // Zero is returned only when the stop completes without an exception. If
                    // StopListening throws, the caught result stays UInt32.MaxValue.
                    returnValue = 0;
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, so the stack trace is lost.
                LANDETROLog.LogInfo("Unexpected exception on syslog process data: {0}", ex.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Sends shutdown message for the server.
        /// </summary>
        private static void SendShutdownMessage()
        {
            // Builds a log-type notification with "N/A" job and machine fields, stamped with local
            // time, and queues it through MonitorDataManager.
            Monitorop.MonitorData.Message message = new Monitorop.MonitorData.Message();
            message.JobId = "N/A";
            message.LogName = "Syslog";
            message.Machine = "N/A";
            message.MessageText = Resources.ID_SYSLOG_STOP_SERVER;
            message.Source = Monitorop.MonitorData.MessageSource.Workstation;
            message.TimeStamp = DateTime.Now;
            message.Type = Monitorop.MonitorData.MessageType.Log;

            Monitorop.MonitorDataManager.AddNotificationObject(message);
        }

        /// <summary>
        /// Sends startup message for the syslog server.
        /// </summary>
        private static void SendStartupMessage()
        {
            // Identical to SendShutdownMessage except for the start text taken from resources.
            Monitorop.MonitorData.Message message = new Monitorop.MonitorData.Message();
            message.JobId = "N/A";
            message.LogName = "Syslog";
            message.Machine = "N/A";
            message.MessageText = Resources.ID_SYSLOG_START_SERVER;
            message.Source = Monitorop.MonitorData.MessageSource.Workstation;
            message.TimeStamp = DateTime.Now;
            message.Type = Monitorop.MonitorData.MessageType.Log;

            Monitorop.MonitorDataManager.AddNotificationObject(message);
        }

        #endregion

        #region Non-Interface methods

        /// <summary>
        /// Loads setting from the application configuration.
        /// </summary>
        private void LoadSettings()
        {
            // The TCP values arrive already typed from the settings object, while the UDP port and
            // flag are strings. The port is parsed, and the flag is true only for exactly "1", so
            // "true" or " 1" leave UDP disabled.
            TcpPort = NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.TCPPort;
            TcpEnabled = NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.TCPEnabled;

            UdpPort = Int32.Parse(NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.Port);
            UdpEnabled = (NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.Enabled == "1");

            // Int32.Parse throws FormatException on empty or non-numeric text and
            // OverflowException for values outside the int range. Either exception is caught by
            // ProcessData.
            EventsToProcess = Int32.Parse(NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.EventsToProcess);
            TimeOut = Int32.Parse(NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.TimeOut);
            SleepTime = Int32.Parse(NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.TimeToSleep);
            OverloadWarning = Int32.Parse(NSESMSettings.NSAdvancedSettings.NSSyslogSettings.O_SyslogSettings.OverloadWarning);
        }

        #endregion

        #region Properties

        public string ImplementorName
        {
            // A fixed name that no configuration changes.
            get { return "Syslog collector plug-in"; }
        }

        public int UdpPort
        {
            get { return m_udpPort; }
            set { m_udpPort = value; }
        }

        public int TcpPort
        {
            get { return m_tcpPort; }
            set { m_tcpPort = value; }
        }

        public bool UdpEnabled
        {
            get { return m_udpEnabled; }
            set { m_udpEnabled = value; }
        }

        public bool TcpEnabled
        {
            get { return m_tcpEnabled; }
            set { m_tcpEnabled = value; }
        }

        public int SleepTime
        {
            get { return m_sleepTime; }
            set { m_sleepTime = value; }
        }

        public int TimeOut
        {
            get { return m_timeOut; }
            set { m_timeOut = value; }
        }

        public int EventsToProcess
        {
            get { return m_eventsToProcess; }
            set { m_eventsToProcess = value; }
        }

        public int OverloadWarning
        {
            get { return m_overloadWarning; }
            set { m_overloadWarning = value; }
        }
        #endregion
    }
}
