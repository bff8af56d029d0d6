/*
 * Receives syslog text over UDP datagrams and TCP streams, parses each message against a
 * per-computer regex schema, and hands batches of event rows to the logic processor. Listener
 * threads (one for UDP, one for TCP plus one worker per TCP client) push filtered raw messages
 * into m_incomingMessages. A single parsing thread turns those into DRow objects in
 * m_parsedMessages, and a single processing thread drains that queue in batches of up to 1000. The
 * parsing and processing loops keep going while any listener is marked running or their input
 * queue still holds items, so the Start methods set the running flags before StartListening starts
 * those two threads. Each queue is locked on the queue object itself while items are added or
 * removed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using selmcrmi;
using selmcrmi.Performance;
using DLibCommon.Row;
using Logic;
using Monitorop.MonitorData;
using Monitorop;
using DLibConnector;
using SyslogConfig = selmcrmi.SyslogConfig;
using selmcrmi.ComputersSettings;
using DLibCommon.Table;
using MiscUtils.Sync;


namespace SyslogCollectorPlugin
{
    /// <summary>
    /// Owns the listener, parsing and processing threads and the two queues that connect them;
    /// StartListening and StopListening drive the other public methods.
    /// </summary>
    public class CollectorEngine
    {
        // Data queue warning
        const int OVERLOAD_WARNING = 1024 * 100; // Warn at 102400 queued messages.
        /// <summary>
        /// Byte values of carriage return and line feed; TCPWorker treats either one as the end of
        /// a syslog line.
        /// </summary>
        const byte CR = 13;
        const byte LF = 10;

        const int LOG_FREQUENCY = 100; // Messages per UDP counter logging.
        /// <summary>
        /// Applied as the UDP socket's receive timeout in milliseconds; reads happen only after
        /// Poll reports data.
        /// </summary>
        const int SOCKET_TIMEOUT = 3000; // Socket timeout 3 seconds.

        const int MAX_BURST_PACKAGES = 500; // Backlog of pending TCP connections.

        /// <summary>
        /// ProcessingThread stops adding rows to a batch once it holds this many, so one
        /// ProcessEventsAsync call gets at most 1000 rows.
        /// </summary>
        const int DROWS_PER_INSERT = 1000; // Messages per one insert.

        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 bytes, set as the UDP socket's receive buffer so bursts of
        /// datagrams can wait while the listener decodes earlier ones.
        /// </summary>
        const int RECEIVE_BUFFER = 1024 * 1024 * 10;  // Socket recieve buffer - 10Mb.

        /// <summary>
        /// Stop request for UDP: the listener loop runs while this is true, and StopUDPServer
        /// clears it.
        /// </summary>
        bool m_keepUDPServerRunning;
        /// <summary>
        /// True from StartUDPServer until UDPListener's finally block; StopUDPServer waits on it,
        /// and the parsing and processing loops keep running while it is set.
        /// </summary>
        bool m_isUDPServerRunning;

        /// <summary>
        /// Stop request for TCP; checked by the listener and by every TCPWorker, so clearing it
        /// also ends client connections.
        /// </summary>
        bool m_keepTCPServerRunning;           
        /// <summary>
        /// True from StartTCPServer until TCPListener's finally block; StopTCPServer waits on it.
        /// </summary>
        bool m_isTCPServerRunning;             

        /// <summary>
        /// Filled by QueueMessageForParsing from the UDP listener and the TCP workers, emptied by
        /// ParsingThread.
        /// </summary>
        Queue<ReceivedMessage> m_incomingMessages; // Queue for messages read from socket.
        /// <summary>
        /// Filled by ParseMessage and drained in batches by ProcessingThread.
        /// </summary>
        Queue<DRow> m_parsedMessages;             // Queue for parsed messages.

        /// <summary>
        /// Contains thread name strings
        /// </summary>
        private string m_TCPThreadName = "syslog tcp thread";
        /// <summary>
        /// Besides naming the listener threads, these two strings are the lock objects for
        /// StartUDPServer/StopUDPServer and StartTCPServer/StopTCPServer.
        /// </summary>
        private string m_UDPThreadName = "syslog udp thread";

        /// <summary>
        /// Thread that is executing connections from clients.
        /// </summary>
        Thread m_TCPThread;
        /// <summary>
        /// Null means no listener thread of that kind is recorded; the Stop methods reset it to
        /// null once the listener has finished.
        /// </summary>
        Thread m_UDPThread;

        /// <summary>
        /// Each thread sets its own field back to null when its loop ends, which lets
        /// StartListening start a fresh one later.
        /// </summary>
        Thread m_processingThread = null;
        Thread m_parsingThread = null;

        /// <summary>
        /// Stays null if loading the schemas fails in the constructor.
        /// </summary>
        SyslogConfig.SchemaCollection m_schemaCollection;   // Contains parse schemas.

        /// <summary>
        /// Counts messages dropped for overload; an alert notification is raised whenever it is a
        /// multiple of 1000, and it is then reset.
        /// </summary>
        private int m_owCount = 0;
        /// <summary>
        /// Total messages enqueued for parsing, used only to log the queue length every
        /// LOG_FREQUENCY messages.
        /// </summary>
        private int m_msgCount = 0;

        // Used for parsing messages.
        private Dictionary<string, Regex> m_regexCache = new Dictionary<string, Regex>();

        #region Constructor

        /// <summary>
        /// Sets up empty queues and stopped flags; no thread starts until StartListening.
        /// Registering the code pages provider lets Encoding.GetEncoding resolve the Windows code
        /// page numbers that ComputersManager.GetComputerCodepage returns.
        /// </summary>
        public CollectorEngine()
        {
            // Windows codepages for the computers that decode MBCS.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            try
            {
                // A failure here is only logged and leaves m_schemaCollection null.
                m_schemaCollection = SyslogConfig.SchemaCollection.Instance;
            }
            catch
            {
                // log error
                LANDETROLog.LogInfo("Deserialization of syslog schemas failed.");
            }         

            m_keepUDPServerRunning = false;
            m_isUDPServerRunning = false;

            m_keepTCPServerRunning = false;
            m_isTCPServerRunning = false;

            m_TCPThread = null;
            m_UDPThread = null;

            m_incomingMessages = new Queue<ReceivedMessage>();
            m_parsedMessages = new Queue<DRow>();
        }
        #endregion

        /// <summary>
        /// Raw text of one syslog line plus the machine it came from: a computer name when
        /// ComputersManager knows the sender IP, otherwise the address string.
        /// </summary>
        public class ReceivedMessage
        {
            public string Machine;
            public string Message;
        }

        /// <summary>
        /// Result of PreParseMessage: the numeric priority split into facility and severity, the
        /// "facility.severity" text that format priority regexes are matched against, and the text
        /// after the '&gt;'. When IsOK is false the other members keep their defaults.
        /// </summary>
        public class PreParsedMessage
        {
            public bool IsOK;
            public int Severity;
            public int Facility;
            public string DotPriority;
            public string Message;
        }

        /// <summary>
        /// Reads a leading "&lt;number&gt;" priority. The message must start with '&lt;' and
        /// contain a '&gt;' after it, and the text between must parse as an int. Example:
        /// "&lt;34&gt;Oct 11 su: failed" gives priority 34, facility 34/8 = 4, severity 34%8 = 2,
        /// DotPriority "4.2" and Message "Oct 11 su: failed". A missing '&lt;' at index 0, a
        /// missing '&gt;' or a non-numeric priority returns IsOK false.
        /// </summary>
        public PreParsedMessage PreParseMessage(string message)
        {
            // Extract the priority data from the message.
            int priorityStart = message.IndexOf("<");
            int priorityEnd = message.IndexOf(">");

            PreParsedMessage pm = new PreParsedMessage();

            pm.IsOK = false;
            if (priorityStart == 0 && priorityStart < priorityEnd)
            {
                // Length priorityEnd - 1 takes exactly the characters between the '<' at index 0
                // and the first '>'; for "<34>" that is index 1 with length 2.
                string priorityData = message.Substring(1, priorityEnd - 1);

                int priority = 0;

                if (int.TryParse(priorityData, out priority))
                {
                    pm.IsOK = true;
                    // BSD-isms: the "facility" of the Syslog packet is determined not by
                    // the log format but rather by the syslog.conf specified to the daemon.
                    pm.Facility = priority / 8;
                    pm.Severity = priority % 8;
                    pm.DotPriority = string.Format("{0}.{1}", pm.Facility, pm.Severity);

                    pm.Message = message.Substring(priorityEnd + 1).TrimEnd(new char[] { '\0' });

                }
            }

            return pm;
        }

        /// <summary>
        /// Returns a Regex for the pattern, building it on first use and reusing the cached
        /// instance afterwards. If the pattern cannot be constructed, the error is logged and the
        /// catch-all ".*" regex is returned instead, so that format then matches any input. A
        /// failing pattern is not stored, so it is retried and logged on every call.
        /// </summary>
        private Regex GetRegex(string regex)
        {
            try
            {
                if (!m_regexCache.ContainsKey(regex))
                {
                    m_regexCache[regex] = new Regex(regex);
                }

                return m_regexCache[regex];
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Exception when initializing regex for string {0}, returning catchall regex", regex);
                LANDETROLog.LogException(ex);
                return GetRegex(".*");
            }
        }

        // Creates a new DRow instance with posibble user provided
        // number of items.
        private DRow NewRow(ReceivedMessage msg, PreParsedMessage ppMsg)
        {
            // Starts a row for the "events" table and fills the columns every syslog event has;
            // ParseMessage then adds the log name and any schema fields.
            DRow row = DLibAPI.MainDBaseGetRow("events");
            
            row.SetValue("monitored machine",msg.Machine);
            row.SetValue("log format","syslog");
            // Syslog events get the fixed event id -1.
            row.SetValue("event id", -1);

            // Both date and time come from the local time the row is built, not from any timestamp
            // inside the message.
            row.SetValue("date", DateTime.Now);
            row.SetValue("time", DateTime.Now);

            // Severity and facility come from the decoded priority; message is the text after the
            // '>'.
            row.SetValue("severity", ppMsg.Severity);
            row.SetValue("facility", ppMsg.Facility);
            row.SetValue("message", ppMsg.Message);

            return row;
        }

        /// <summary>
        /// Writes one captured group into the row, converted to the field's declared type. If the
        /// table already has a column of that name with a different type, the field is skipped with
        /// a warning. DateTime values that fail to parse become the current UTC time, Int32 values
        /// that fail to parse become 0, and String values are stored as captured; a field with any
        /// other type code is not written.
        /// </summary>
        private void SetField(SyslogConfig.Field fieldInfo, string value, DRow row)
        {
            // Check if column exists
            if (row.TableInfo.HasCol(fieldInfo.Name))
            {
                // If dbase has column and the types do not match this field
                // will not be used, because insert will fail.
                if (fieldInfo.Type != row.TableInfo.GetColumnType(row.TableInfo.GetColNoByName(fieldInfo.Name)))
                {
                    LANDETROLog.LogWarning("Field {0} arleady exist in db and type do not match, ignoring ...", fieldInfo.Name);

                    return;
                }
            }

            if (fieldInfo.Type == TypeCode.DateTime)
            {
                DateTime time;

                // DateTime.TryParse uses the current culture, so which date texts are accepted
                // depends on the machine's regional settings.
                if (!DateTime.TryParse(value, out time))
                {
                    time = DateTime.UtcNow;
                }

                row.SetValue(fieldInfo.Name, time);
            }
            if (fieldInfo.Type == TypeCode.Int32)
            {
                int intValue;

                if (!int.TryParse(value, out intValue))
                {
                    intValue = 0;
                }

                row.SetValue(fieldInfo.Name, intValue);
            }
            if (fieldInfo.Type == TypeCode.String)
            {
                row.SetValue(fieldInfo.Name, value);
            }
        }

        /// <summary>
        /// Turns one received message into a row and queues it for ProcessingThread. Messages
        /// without a valid priority, or whose machine's schema index is not below the schema count,
        /// are logged and dropped. Otherwise the schema's formats are tried in order, and the first
        /// whose priority regex matches DotPriority and whose message regex matches the raw text
        /// wins. When no format matches, the message is still queued as an unparsed row labelled
        /// with the first schema's name.
        /// </summary>
        public void ParseMessage(ReceivedMessage msg)
        {
            // Get preparsed message.
            PreParsedMessage ppm = PreParseMessage(msg.Message);

            // Get parse schema for this computer.
            int schemaIndex = ComputersManager.GetSyslogParseSchema(msg.Machine);

            if (!ppm.IsOK)
            {
                LANDETROLog.LogError("Invalid syslog message, skipping.");
            }
            else if (m_schemaCollection.Schemas.Count <= schemaIndex)
            {
                // Schema out of range, maybe configuration changed.
                LANDETROLog.LogError("Invalid parse schema.");
            }
            else
            {
                // Schema is ok, start the parsing.
                SyslogConfig.SyslogParseSchema schema = m_schemaCollection.Schemas[schemaIndex];

                // Each schema can have one or more formats.
                // iterate through all formats until a match is found.
                for (int i = 0; i < schema.Formats.Count; ++i)
                {
                    try
                    {
                        // A failure anywhere inside one format is caught below, logged with the
                        // format index, and the loop moves on to the next format.
                        SyslogConfig.Format format = schema.Formats[i];

                        Regex priorityRegex = GetRegex(format.PriorityRegex);

                        // Priority regexes are matched against the "facility.severity" text, for
                        // example "4.2" for priority 34; Match is not anchored, so the pattern
                        // decides how strict the test is.
                        Match priorityMatch = priorityRegex.Match(ppm.DotPriority);

                        // Test if this format mathes the message.
                        if (priorityMatch.Success)
                        {
                            // If priority matches use the format for parsing the message.
                            Match match = null;

                            Regex messageRegex = GetRegex(format.Regex);

                            try
                            {
                                // The message regex runs against msg.Message, the raw text that
                                // still starts with "<priority>", not against the text after it.
                                match = messageRegex.Match(msg.Message);
                            }
                            catch (Exception e)
                            {
                                LANDETROLog.LogExceptionEx("Unexpected exception when parsing regex: ", e);
                                // A failure while evaluating the regex skips just this format.
                                continue;
                            }

                            // Check if message matches parse regex
                            if (match.Success)
                            {
                                DRow row = NewRow(msg, ppm);

                                // The log name records which format matched as "SchemaName#index";
                                // schema "A" matched by its third format gives "A#2".
                                row.SetValue("log name", string.Format("{0}#{1}", schema.SchemaName, i));

                                // Get all fields etc..
                                foreach (SyslogConfig.Field field in schema.Fields)
                                {
                                    // Looking up a group name the regex does not define yields an
                                    // unsuccessful group, so such fields are left unset.
                                    Group group = match.Groups[field.GroupName];

                                    // Check if group was matched.
                                    if (group.Success)
                                    {
                                        SetField(field, group.Value, row);
                                    }
                                }
                                // Lock queue for thread safety.
                                lock (m_parsedMessages)
                                {
                                    m_parsedMessages.Enqueue(row);
                                }


                                // Returning here stops at the first matching format, so later
                                // formats never see this message.
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LANDETROLog.LogError("Error when processing format {0} for schema {1} - message is {2}", i, schema.SchemaName, msg.Message);
                        LANDETROLog.LogException(ex);
                    }
                } // End of iterating over all formats.

                // This message does not match any format - postprocessing and unparsed message output.
                LANDETROLog.LogWarning("Could not parse message with specified schema '{0}', using simple schema(unparsed message).",
                            schema.SchemaName);

                // The fallback row keeps only the standard columns from NewRow, and its log name
                // points at schema 0, format 0, whatever schema the machine is assigned.
                DRow outRow = NewRow(msg, ppm);
                outRow.SetValue("log name", string.Format("{0}#{1}", m_schemaCollection.Schemas[0].SchemaName, 0));
                lock (m_parsedMessages)
                {
                    m_parsedMessages.Enqueue(outRow);
                }

            }
        }

        /// <summary>
        /// Runs on the single parsing thread. It drains m_incomingMessages one message at a time
        /// through ParseMessage and sleeps one second after each pass. The loop ends only when both
        /// listeners have stopped and the incoming queue is empty, so messages received before a
        /// stop are still parsed. A failure in ParseMessage is logged with the message and does not
        /// stop the thread.
        /// </summary>
        public void ParsingThread()
        {
            while (m_isUDPServerRunning || m_isTCPServerRunning || m_incomingMessages.Count > 0)
            {
                while (m_incomingMessages.Count > 0)
                {
                    // While more than 102400 parsed rows wait for ProcessingThread, parsing pauses
                    // instead of growing that queue; the break returns to the outer loop, which
                    // sleeps another second, so each check waits about two seconds.
                    if (m_parsedMessages.Count > OVERLOAD_WARNING)
                    {
                        LANDETROLog.LogInfo("We arleady have {0} parsed messages, parsing is delayed until some of them are processed.", 
                                m_parsedMessages.Count);
                        
                        // Processor too slow, give it some time and check again.
                        Thread.Sleep(1000);
                        break;
                    }

                    ReceivedMessage msg;
                    lock (m_incomingMessages)
                    {
                        msg = m_incomingMessages.Dequeue();
                    }

                    try
                    {
                        ParseMessage(msg);
                    }
                    catch (Exception ex)
                    {
                        LANDETROLog.LogError("Error parsing message {0}:{1}", msg.Machine, msg.Message);
                        LANDETROLog.LogException(ex);
                    }
                }

                LANDETROLog.LogInfo("Waiting for messages to parse");
                Thread.Sleep(1000);
            }

            // Clearing the field lets StartListening start a new parsing thread after this one has
            // ended.
            m_parsingThread = null;
        }

        
        /// <summary>
        /// Runs on the single processing thread. Each round moves up to 1000 rows from
        /// m_parsedMessages into rowList under the queue lock, posts a notification with the count,
        /// passes the batch to LogicProcessor.ProcessEventsAsync and then sleeps one second. With
        /// 2500 rows queued, three rounds send 1000, 1000 and 500. Like the parsing loop, it exits
        /// only when both listeners have stopped and its queue is empty.
        /// </summary>
        public void ProcessingThread()
        {
            List<DRow> rowList = new List<DRow>();

            while (m_isTCPServerRunning || m_isUDPServerRunning || m_parsedMessages.Count > 0)
            {
                lock (m_parsedMessages)
                {
                    while (m_parsedMessages.Count > 0)
                    {
                        // PerformanceAdjust.Delay is called once per row while the lock is held,
                        // so ParseMessage cannot enqueue new rows during a throttled batch.
                        PerformanceAdjust.Delay();

                        rowList.Add(m_parsedMessages.Dequeue());

                        if (rowList.Count >= DROWS_PER_INSERT)
                        {
                            break;
                        }

                    }
                }
                // An empty round sends nothing and posts no notification.
                if (rowList.Count > 0)
                {
                    LANDETROLog.LogInfo("Sending {0} messages to logic, {1} messages left to process",
                            rowList.Count, m_parsedMessages.Count);


                    // Notify about the processed messages.
                    Message msgObj = new Message();
                    msgObj.JobId = "syslog server";
                    msgObj.LogName = "syslog";
                    msgObj.Machine = "N/A";
                    msgObj.MessageText = string.Format(Resources.ID_SYSLOG_MESSAGES_PROCESSED, rowList.Count);
                    msgObj.Source = MessageSource.Log;
                    msgObj.TimeStamp = DateTime.Now;
                    msgObj.Type = MessageType.Informational;

                    MonitorDataManager.AddNotificationObject(msgObj);

                    LANDETROLog.LogInfo("Sending {0} messages to logic.", rowList.Count);

                    LogicProcessor.ProcessEventsAsync(rowList);

                    rowList.Clear();
                }
                
                LANDETROLog.LogInfo("Waiting for messages to process ...");
                Thread.Sleep(1000);
            }
            // Clearing the field lets StartListening start a new processing thread after this one
            // has ended.
            m_processingThread = null;
        }

        /// <summary>
        /// UDP listener.
        /// </summary>
        /// 
        public void UDPListener()
        {
            // Create socket for listening.
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Body of the UDP listener thread: binds UDPPort on all IPv4 addresses, then polls
            // once a second and handles one datagram per ready poll until m_keepUDPServerRunning
            // is cleared. Each datagram is decoded with the sender's code page or UTF-8, trimmed
            // and passed to QueueMessageForParsing with the sender's IP address. An exception ends
            // the thread; the finally block clears m_isUDPServerRunning and closes the socket,
            // which is what StopUDPServer waits for.
            try
            {
                // Set socket options.
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, SOCKET_TIMEOUT);
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, RECEIVE_BUFFER);

                // Computer IP adress where we listen for incoming messages.
                IPEndPoint localIP = new IPEndPoint(IPAddress.Any, UDPPort);

                // This may fail from time to time, retry at least 300 times.
                // udp implemetation can take a few minutes to free the socket !!!
                for (int bindTimeOut = 300; ; bindTimeOut--)
                {
                    // The counter starts at 300 and the exception is rethrown when a bind fails at
                    // 0, so there are 301 attempts with one second between them, roughly five
                    // minutes before giving up.
                    try
                    {
                        listener.Bind(localIP);
                        break;
                    }
                    catch (Exception bindException)
                    {
                        if (0 == bindTimeOut)
                        {
                            // timed out
                            throw bindException;
                        }
                    }
                    // Sleep a few seconds before retry.
                    Thread.Sleep(1000);
                }

                LANDETROLog.LogInfo("Listening for events on UDP.");

                // tempRemoteEP is overwritten by each ReceiveFrom with the sender's address.
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint tempRemoteEP = endPoint;


                int bytesReceived = 0;
                // Datagram text is limited to the first 1024 bytes of each datagram.
                byte[] buffer = new byte[1024];
                int messagesReceived = 0;


                // GC.KeepAlive after the loop keeps this SafeMutex object reachable for as long as
                // the listener runs.
                SafeMutex serverMutex = new SafeMutex(MutexNames.SYSLOG_SERVER_UDP);

                while (m_keepUDPServerRunning)
                {
                    // Poll waits up to 1,000,000 microseconds (one second), so a cleared
                    // m_keepUDPServerRunning is noticed within about a second.
                    if (listener.Poll(1 * 1000 * 1000, SelectMode.SelectRead))
                    {
                        // A datagram larger than 1024 bytes is read whole into a temporary array
                        // and then truncated: for a 3000-byte datagram only bytes 0 to 1023 are
                        // copied into buffer and decoded, and the other 1976 are discarded.
                        if (listener.Available > buffer.Length)  // If input data > 1024 
                        {                                         // limit the receive buffer to readable size 
                            byte[] newBuff = new byte[listener.Available];
                            bytesReceived = listener.ReceiveFrom(newBuff, ref tempRemoteEP);
                            Buffer.BlockCopy(newBuff, 0, buffer, 0, buffer.Length);
                            bytesReceived = buffer.Length;
                        }
                        else // bytesLen < 1024
                        {
                            // receive bytes
                            bytesReceived = listener.ReceiveFrom(buffer, ref tempRemoteEP);
                        }
                    }
                    else
                    {
                        Thread.Sleep(0);
                        continue;
                    }

                    // Zero-length datagrams are logged and skipped.
                    if (bytesReceived <= 0)
                    {
                        LANDETROLog.LogInfo("Recieved invalid datagram.");
                        continue;
                    }
                    else
                    {
                        // Convert the data to a string
                        string message = string.Empty;
                        string computerSource = ((IPEndPoint)tempRemoteEP).Address.ToString();

                        // Computers configured for MBCS decoding use their own code page; if
                        // getting that encoding or decoding fails, the exception is logged and
                        // message stays empty.
                        if (ComputersManager.ShouldDecodeMBCS(computerSource))
                        {
                            try
                            {
                                Encoding enc = Encoding.GetEncoding(ComputersManager.GetComputerCodepage(computerSource));
                                message = enc.GetString(buffer, 0, bytesReceived);
                            }
                            catch (Exception ex)
                            {
                                LANDETROLog.LogException(ex);
                            }
                        }
                        else
                        {
                            message = Encoding.UTF8.GetString(buffer, 0, bytesReceived);
                        }

                        // Parse the message.
                        QueueMessageForParsing(message.Trim(), computerSource);

                        // Log some state in the log
                        ++messagesReceived;
                        if (messagesReceived % LOG_FREQUENCY == 0)
                        {
                            LANDETROLog.LogInfo("{0} messages received this session.", messagesReceived);
                        }
                    }

                } // outer loop

                GC.KeepAlive(serverMutex);

            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            finally
            {
                // Stop listening.
                m_isUDPServerRunning = false;

                // By this point m_isUDPServerRunning has been cleared, which releases
                // StopUDPServer's wait and lets the parsing and processing loops end once their
                // queues are empty.
                listener.Close();
            }
        }

        /// <summary>
        /// Read by the listener threads when they bind; 0 until StartUDPServer or StartTCPServer
        /// sets them.
        /// </summary>
        private int m_udpPort = 0;
        private int m_tcpPort = 0;

        // Queues a message for parsing. Message is discarded if parse queue
        // is too big.
        private void QueueMessageForParsing(string message, string computer)
        {
            // Called from the UDP listener and every TCP worker. A sender that fails the
            // white/black list test is dropped. While more than 102400 raw messages are waiting,
            // new ones are dropped with a warning each, and an alert notification goes out for the
            // first drop and then every 1000th: m_owCount 0 triggers the alert and is reset, then
            // counts 1, 2 and so on until 1000 triggers the next. Otherwise the message is
            // enqueued.
            if (!Logic.LogicProcessor.TestWhiteBlackListForSyslog(computer))
            {
                LANDETROLog.LogInfo("Message from computer {0} did not passed black/white list test and will be discarded.", computer);
            }
            else if (m_incomingMessages.Count > OVERLOAD_WARNING)
            {
                if (m_owCount % 1000 == 0)
                {
                    // The host is not a monitored machine.
                    Message msgObj = new Message();
                    msgObj.JobId = "N/A";
                    msgObj.LogName = "Syslog";
                    msgObj.Machine = "N/A";
                    msgObj.MessageText = Resources.ID_SYSLOG_ERROR_OVERLOAD;
                    msgObj.Source = MessageSource.Log;
                    msgObj.TimeStamp = DateTime.Now;
                    msgObj.Type = MessageType.Alert;

                    MonitorDataManager.AddNotificationObject(msgObj);

                    m_owCount = 0;
                }
                m_owCount++;

                LANDETROLog.LogWarning("Syslog collector is receiving more messages than it can process, messages are beeing discarded.");

            }
            else
            {
                // ParseMessage looks up the parse schema by this machine value, so once
                // ComputersManager knows a name for the IP, the name is what settings are matched
                // against.
                if (ComputersManager.IsIp(computer))
                {
                    if (ComputersManager.GetComputerName(computer) != null)
                    {
                        computer = ComputersManager.GetComputerName(computer);
                    }
                }

                lock (m_incomingMessages)
                {
                    m_incomingMessages.Enqueue(new ReceivedMessage() { Message = message, Machine = computer });
                    m_msgCount++;

                    if (m_msgCount % LOG_FREQUENCY == 0)
                    {
                        LANDETROLog.LogInfo("{0} messages are queued for processing.", m_incomingMessages.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Methods starts UDP server if parameters are correct.
        /// </summary>
        /// <param name="port"></param>
        public void StartUDPServer(int port)
        {
            // Starts the UDP listener thread unless one is already recorded in m_UDPThread. A port
            // different from UDPPort first stops any running listener, so the new thread binds the
            // new port; with the same port and a running listener nothing changes. StopUDPServer
            // takes the same lock, which this thread already holds, so the nested call re-enters
            // it.
            lock (this.m_UDPThreadName)
            {
                LANDETROLog.LogInfo("Attempting to start syslog udp server.");

                // If another port has been specified restart the server.
                if (this.UDPPort != port)
                {
                    LANDETROLog.LogInfo("New port detected, ensuring server is stopped.");
                    this.StopUDPServer();
                }

                this.UDPPort = port;

                if (m_UDPThread == null)
                {
                    m_keepUDPServerRunning = true;
                    // Marked running before the thread starts, so that the parsing and
                    // processing threads started next do not end at once.
                    m_isUDPServerRunning = true;

                    m_UDPThread = new Thread(this.UDPListener);
                    m_UDPThread.Name = m_UDPThreadName;
                    m_UDPThread.Start();
                }
                else
                {
                    LANDETROLog.LogInfo("Syslog UDP server already running.");
                }
            }
        }

        /// <summary>
        /// Methods Stops UDP server.
        /// </summary>
        public void StopUDPServer()
        {
            // Clears m_keepUDPServerRunning, then checks every 100 ms until the listener's finally
            // block clears m_isUDPServerRunning, which happens within about a second of its
            // current Poll. Only then is m_UDPThread reset, so a later Start creates a fresh
            // thread. If the listener already ended on its own, the flag is false and the wait
            // returns at once.
            lock (this.m_UDPThreadName)
            {
                LANDETROLog.LogInfo("Attempting to stop syslog UDP server.");
                if (this.m_UDPThread != null)
                {
                    this.m_keepUDPServerRunning = false;

                    LANDETROLog.LogInfo("Waiting for UDP server to stop.");
                    while (m_isUDPServerRunning)
                    {
                        Thread.Sleep(100);
                    }

                    m_UDPThread = null;
                }
                else
                {
                    LANDETROLog.LogInfo("Syslog UDP server is not running.");
                }
            }
        }

        // This function reads characters from affected client.
        // Message is parsed when CR/LF is read.
        public void TCPWorker(object sock)
        {
            // Runs on its own thread for one accepted client and splits the byte stream into
            // lines. Bytes collect in incoming until a CR or LF; then they are decoded with the
            // sender's code page or UTF-8, appended to message and queued. A CRLF pair yields one
            // message, because the LF after the CR arrives with nothing collected and is skipped.
            // The loop ends on disconnect, a zero-byte Receive, an escaping exception or a cleared
            // m_keepTCPServerRunning, and the socket is closed in finally.
            try
            {
                Socket activeSocket = (Socket)sock;
                IPEndPoint clientEP = (IPEndPoint)activeSocket.RemoteEndPoint;

                activeSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2000);

                LANDETROLog.LogInfo("Just conencted with {0} at {1}.", clientEP.Address, clientEP.Port);

                // TCP helper vars.
                int read = 0;
                // position counts the bytes waiting in incoming; message holds text already
                // decoded from earlier 1024-byte chunks of the same line.
                int position = 0;
                byte[] incoming = new byte[1024];
                byte[] buffer = new byte[1024];
                string message = string.Empty;

                while (m_keepTCPServerRunning)
                {
                    if (!activeSocket.Connected)
                    {
                        // Try to detect disconnect - seems that close does not behave as it should...
                        LANDETROLog.LogInfo("Client disconected.");
                        break;
                    }

                    // TCP does not do much magic for us, good!
                    if (activeSocket.Poll(1 * 1000 * 1000, SelectMode.SelectRead))
                    {
                        read = activeSocket.Receive(buffer);
                        LANDETROLog.LogInfo("Received = {0}", read);
                        // A readable socket that returns 0 bytes means the peer closed the
                        // connection.
                        if (0 == read)
                        {
                            LANDETROLog.LogInfo("Zero sized data received - socket disconnected, stopping thread.");
                            break;
                        }
                    }
                    else
                    {
                        LANDETROLog.LogInfo("Waiting for messagess ...");
                        continue;
                    }

                    LANDETROLog.LogInfo("Construct syslog message");
                    // We are receiving pieces of datagrams, rebuild the message here ...
                    try
                    {
                        // Each received byte is skipped, ends the current line or is appended to
                        // incoming; position and message carry over between Receive calls, so a
                        // line split across packets is rebuilt.
                        for (int i = 0; i < read; ++i)
                        {
                            // Skip all CR LF chars begining the message.
                            if (position == 0 && message.Length == 0 && (buffer[i] == CR || buffer[i] == LF))
                            {
                                continue;
                            }
                            // CR LF detected, parse message from incoming.
                            else if (buffer[i] == CR || buffer[i] == LF)
                            {
                                // Parse the message.
                                // Convert the data to a string
                                string computerSource = clientEP.Address.ToString();

                                if (ComputersManager.ShouldDecodeMBCS(computerSource))
                                {
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(ComputersManager.GetComputerCodepage(computerSource));
                                        message += enc.GetString(incoming, 0, position);
                                    }
                                    catch (Exception ex)
                                    {
                                        LANDETROLog.LogException(ex);
                                    }
                                }
                                else
                                {
                                    message += Encoding.UTF8.GetString(incoming, 0, position);
                                }


                                // TCP messages are queued without the trimming that UDP messages
                                // get.
                                QueueMessageForParsing(message, computerSource);
                                
                                message = string.Empty;
                                position = 0;
                            }
                            else
                            {
                                incoming[position] = buffer[i];
                                position++;
                            }
                            // detect overflow.
                            if (1024 == position)
                            {
                                // A full incoming buffer is a piece of an oversized message: add it to
                                // the message, which is queued at its CR/LF or by the safecheck.
                                LANDETROLog.LogWarning("Oversized message detected!");

                                // Example: a 2500-byte line decodes bytes 1 to 1024 and 1025 to
                                // 2048 here as incoming fills, and the last 452 bytes when its CR
                                // or LF arrives, so the queued message holds all 2500 bytes.
                                string computerSource = clientEP.Address.ToString();
                                LANDETROLog.LogInfo("Machine: {0}",computerSource);

                                if (ComputersManager.ShouldDecodeMBCS(computerSource))
                                {
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(ComputersManager.GetComputerCodepage(computerSource));
                                        message += enc.GetString(incoming, 0, position);
                                    }
                                    catch (Exception ex)
                                    {
                                        LANDETROLog.LogException(ex);
                                    }
                                }
                                else
                                {
                                    message += Encoding.UTF8.GetString(incoming, 0, position);
                                }
                                
                                LANDETROLog.LogInfo("Message: {0}",message);

                                // Resetting position starts the next chunk at the beginning of
                                // incoming, while message keeps the text decoded so far.
                                position = 0;
                            }
                        } // End of parsing received message.

                        // Safecheck detect any anomalies in our syslog messages.
                        if (message.Length > 1024 * 10)
                        {
                            // Checked after each received buffer: once the decoded text exceeds
                            // 10240 characters it is queued unfinished and a new message starts,
                            // while bytes still in incoming stay for the continuation.
                            LANDETROLog.LogInfo("message lenght: {0}",message.Length);
                            string computerSource = clientEP.Address.ToString();
                            LANDETROLog.LogInfo("Machine: {0} message: {1}", computerSource, message);
                            QueueMessageForParsing(message, computerSource);
                            message = string.Empty;
                        }
                    }
                    catch (Exception e1)
                    {
                        // Any failure while splitting drops both the decoded text and the
                        // collected bytes, and the loop continues with the next Receive.
                        LANDETROLog.LogError("Failed to construct syslog message error: {0}. Message will be discarded!", e1.Message);
                        message = string.Empty;
                        
                        // Force restart.
                        read = 0;
                        position = 0;
                    }
                }

                LANDETROLog.LogInfo("Client disconected.");
            }
            catch (Exception e)
            {
                LANDETROLog.LogExceptionEx("Exception when collecting tcp messages, aborting collection: ", e);
            }
            finally
            {
                ((Socket)sock).Close();
            }
        }

        /// <summary>
        /// TCP syslog listener.
        /// </summary>
        public void TCPListener()
        {
            // Body of the TCP listener thread: binds TCPPort on all IPv4 addresses with the same
            // 301-attempt retry as UDP, listens with a backlog of 500, then polls once a second
            // and starts a TCPWorker thread per accepted connection until m_keepTCPServerRunning
            // is cleared. Workers are not joined; each one sees the cleared flag on its own next
            // loop pass. The finally block clears m_isTCPServerRunning for StopTCPServer and
            // closes the listening socket.
            IPEndPoint localIP = new IPEndPoint(IPAddress.Any, TCPPort);
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // This may fail from time to time, retry at least 300 times.
                // tcp implemetation can take a few minutes to free the socket !!!
                for (int bindTimeOut = 300; ; bindTimeOut--)
                {

                    try
                    {
                        listener.Bind(localIP);
                        break;
                    }
                    catch (Exception bindException)
                    {
                        if (0 == bindTimeOut)
                        {
                            // timed out
                            throw bindException;
                        }
                    }
                    // Sleep a few seconds before retry.
                    Thread.Sleep(1000);
                }

                listener.Listen(MAX_BURST_PACKAGES);

                LANDETROLog.LogInfo("Started listening for tcp clients.");

                SafeMutex serverMutex = new SafeMutex(MutexNames.SYSLOG_SERVER_TCP);
            
                while (m_keepTCPServerRunning)
                {
                    // Poll reports a pending connection as readable, so Accept does not block
                    // here, and each ready poll accepts one client.
                    if (listener.Poll(1 * 1000 * 1000, SelectMode.SelectRead))
                    {
                        // Each client is served by its own thread so that
                        // clients do not block each other.
                        Socket activeSocket = listener.Accept();
                        Thread worker = new Thread(this.TCPWorker);
                        worker.Name = "Syslog TCPWorker";
                        worker.Start(activeSocket);
                    }
                }

                GC.KeepAlive(serverMutex);

                LANDETROLog.LogInfo("Stopped listening for tcp clients.");
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }
            finally
            {
                // Clearing this releases StopTCPServer's wait and lets the parsing and processing
                // loops finish once their queues are empty.
                m_isTCPServerRunning = false;

                listener.Close();
            }
        }

        /// <summary>
        /// Methods starts TCP server.
        /// </summary>
        /// <param name="port"></param>
        public void StartTCPServer(int port)
        {
            // Works like StartUDPServer for TCP: a new port stops the running listener first, the
            // flags are set before the thread starts, and an existing m_TCPThread means nothing
            // new is started. StopTCPServer takes the same lock and re-enters it on this thread.
            LANDETROLog.LogInfo("Attempting to start syslog tcp server.");

            lock (this.m_TCPThreadName)
            {
                // If another port has been specified restart the server.
                if (port != this.TCPPort)
                {
                    LANDETROLog.LogInfo("New port detected, ensuring server is stopped.");
                    this.StopTCPServer();
                }

                this.TCPPort = port;

                if (m_TCPThread == null)
                {
                    m_keepTCPServerRunning = true;
                    // Marked running before the thread starts, so that the parsing and
                    // processing threads started next do not end at once.
                    m_isTCPServerRunning = true;

                    m_TCPThread = new Thread(this.TCPListener);
                    m_TCPThread.Name = m_TCPThreadName;
                    m_TCPThread.Start();
                }
                else
                {
                    LANDETROLog.LogInfo("Syslog UDP server already running.");
                }
            }
        } // End of StartTCP

        /// <summary>
        /// Methods Stops TCP server.
        /// </summary>
        public void StopTCPServer()
        {
            // Same handshake as StopUDPServer: the listener ends within about a second of its
            // Poll, and its finally block clears m_isTCPServerRunning. Client worker threads are
            // not waited for; each stops when it next checks the flag.
            lock (this.m_TCPThreadName)
            {
                LANDETROLog.LogInfo("Attempting to stop syslog TCP server.");
                if (this.m_TCPThread != null)
                {
                    this.m_keepTCPServerRunning = false;

                    LANDETROLog.LogInfo("Waiting for TCP server to stop.");
                    while (m_isTCPServerRunning)
                    {
                        Thread.Sleep(100);
                    }

                    m_TCPThread = null;
                }
                else
                {
                    LANDETROLog.LogInfo("Syslog TCP server is not running.");
                }
            }
        }


        /// <summary>
        /// The method tests is the listening eanbles or not.
        /// </summary>
        public Boolean IsListening
        {
            // True from a Start call until the matching listener thread has finished, including
            // while it is still retrying to bind.
            get
            {
                return (m_isTCPServerRunning || m_isUDPServerRunning);
            }
        }

        /// <summary>
        /// Methods starts both listening threads if TCP/UDP is enabled.
        /// </summary>
        public void StartListening(bool startUDP, int udpPort, bool startTCP, int tcpPort)
        {
            // Applies the requested state for each protocol: start it (restarting on a port
            // change) or stop it. Afterwards it starts the parsing and processing threads if their
            // fields are null, which is why the Start methods set the running flags before
            // returning. If both protocols are disabled, those two threads still start but exit
            // once their queues are empty. Exceptions are logged and not rethrown.
            lock (this)
            {
                try
                {
                    if (startUDP)
                    {
                        StartUDPServer(udpPort);
                    }
                    else
                    {
                        StopUDPServer();
                    }

                    if (startTCP)
                    {
                        StartTCPServer(tcpPort);
                    }
                    else
                    {
                        StopTCPServer();
                    }
                    
                    // Start one instance of the parsing thread.
                    if (null == m_parsingThread)
                    {
                        m_parsingThread = new Thread(this.ParsingThread);
                        m_parsingThread.Name = "syslog parsing thread";
                        m_parsingThread.Start();
                    }

                    // Start one instance of the data processing thread.
                    if (null == m_processingThread)
                    {
                        m_processingThread = new Thread(this.ProcessingThread);
                        m_processingThread.Name = "syslog processing thread";
                        m_processingThread.Start();
                    }
                }
                catch(Exception ex)
                {
                    LANDETROLog.LogExceptionEx("Exception when attempting to create listening threads :" ,ex);
                    
                }
            }
        }


        /// <summary>
        /// A property used to store to and get from udp server port.
        /// </summary>
        public int UDPPort
        {
            // Setting the property alone does not rebind; the listener reads it when it binds, and
            // StartUDPServer compares against it to decide on a restart.
            get
            {
                return m_udpPort;
            }
            set
            {
                m_udpPort = value;
            }
        }

        /// <summary>
        /// A property used to store to and get from tcp server port.
        /// </summary>
        public int TCPPort
        {
            // Like UDPPort: read by TCPListener at bind time and compared by StartTCPServer to
            // decide on a restart.
            get
            {
                return m_tcpPort;
            }
            set
            {
                m_tcpPort = value;
            }
        }

        /// <summary>
        /// Method stops UDP/TCP threads.
        /// </summary>
        public void StopListening()
        {
            // Stops both listeners and waits for each to finish. The parsing and processing
            // threads are not stopped here; they end on their own after draining their queues, so
            // messages already received are still processed.
            lock (this)
            {
                StopUDPServer();
                StopTCPServer();
            }
        }
    }
}
