using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CollectorProtocols;
using Logic;
using NSESMSettings.NSAdvancedSettings.NSSyslogSettings;
using selmcrmi.ComputersSettings;
using selmcrmi.SyslogConfig;
using Xunit;

// The tests share the console and the stand-ins' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyslogCollectorPlugin.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does, over loopback, and reads the notices and events that the
    /// stand-ins write to standard output and the log that the plug-in writes to standard error.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// ProcessData's result for a start and for a refused or unknown command; a stop gives 0.
        /// </summary>
        private const ulong NotStopped = UInt32.MaxValue;

        private static readonly StringWriter s_output = new StringWriter();
        /// <summary>
        /// Both console streams write through this wrapper, whose methods lock on the wrapper
        /// itself; Output takes the same lock so a read never sees a half-written line.
        /// </summary>
        private static readonly TextWriter s_console = TextWriter.Synchronized(s_output);

        private readonly SyslogCollectorPlugin m_plugin = new SyslogCollectorPlugin();
        private readonly int m_port;
        private readonly int m_start;

        /// <summary>
        /// Runs once for the class, so the buffer grows across tests and each test reads only from
        /// its own m_start.
        /// </summary>
        static PluginTests()
        {
            Console.SetOut(s_console);
            Console.SetError(s_console);
        }

        public PluginTests()
        {
            // Port 0 makes the system pick a free TCP port; the listener stops at once so the
            // plug-in can bind that number, which it also gets for UDP.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // These settings and lists are static and earlier tests change them.
            O_SyslogSettings.Port = m_port.ToString();
            O_SyslogSettings.Enabled = "1";
            O_SyslogSettings.TCPPort = m_port;
            O_SyslogSettings.TCPEnabled = true;
            ComputersManager.Computers.Clear();
            LogicProcessor.WhiteList.Clear();
            LogicProcessor.BlackList.Clear();

            m_start = Output.Length;
            m_plugin.Initialize(new ConfigurationObject());
        }

        public void Dispose()
        {
            // The result is not checked, since a test may already have stopped or never started.
            Send("SyslogStopServer");
        }

        [Fact]
        public void InitializeRegistersBothProtocolsAndRefusesOtherObjects()
        {
            ConfigurationObject configuration = new ConfigurationObject();

            Assert.Equal(0UL, m_plugin.Initialize(configuration));
            Assert.Equal(new[] { "SyslogStartServer", "SyslogStopServer" }, configuration.DataProtocols);
            // An argument that is not a ConfigurationObject throws rather than returning an error
            // code.
            Assert.Throws<InvalidCastException>(() => m_plugin.Initialize(new object()));
            Assert.Equal(0UL, m_plugin.UnInitialize(null));
        }

        [Fact]
        public void StartPostsOneNoticeAndStopEndsListeningUntilTheNextStart()
        {
            // The second start finds the server listening and posts no notice; Start(1) still
            // passes on the listeners' earlier lines.
            Start(1);
            Start(1);
            Assert.Equal(1, Count("Syslog server started."));

            Assert.Equal(0UL, Send("SyslogStopServer"));
            Assert.Contains("Syslog server stopped.", Output);

            // Not listening after the stop, so the next start posts its notice again.
            Start(2);
            Assert.Equal(2, Count("Syslog server started."));
            SendUdp(Encoding.UTF8.GetBytes("<13>after a restart"));
            Event("after a restart");
        }

        [Fact]
        public void StartRefusesABadPortBothTransportsOffAndAnUnknownProtocol()
        {
            // A port that does not parse is logged as an unexpected exception, yet the result is
            // the usual start value.
            O_SyslogSettings.Port = "five";
            Assert.Equal(NotStopped, Send("SyslogStartServer"));
            WaitFor("Unexpected exception on syslog process data");

            O_SyslogSettings.Port = m_port.ToString();
            O_SyslogSettings.Enabled = "true"; // Only "1" switches UDP on.
            O_SyslogSettings.TCPEnabled = false;
            // With both transports off the start posts nothing; an unknown protocol name gets the
            // same result.
            Assert.Equal(NotStopped, Send("SyslogStartServer"));
            Assert.Equal(NotStopped, Send("SyslogRestartServer"));

            Assert.DoesNotContain("Syslog server started.", Output);
            Assert.DoesNotContain("Attempting to start", Output);
        }

        [Fact]
        public void UdpDatagramsBecomeEventsAndOnesWithoutPriAreSkipped()
        {
            Start(1);
            SendUdp(Encoding.UTF8.GetBytes("no pri head"));
            SendUdp(Encoding.UTF8.GetBytes("<13>first datagram"));
            // PRI 165 = 20 × 8 + 5, so facility 20 and severity 5; PRI 13 is facility 1, severity
            // 5.
            SendUdp(Encoding.UTF8.GetBytes("<165>second datagram"));

            Assert.StartsWith("EVENT monitored machine=127.0.0.1;", Event("first datagram"));
            Assert.Contains("severity=5; facility=20; message=second datagram; log name=Plain#0", Event("second datagram"));
            WaitFor("syslog messages processed.");
            WaitFor("Invalid syslog message, skipping.");
            Assert.DoesNotContain(Events, e => e.Contains("no pri head"));
        }

        [Fact]
        public void TcpLinesOfTwoClientsComeOutWholeAcrossReads()
        {
            Start(1);
            string[] lines = Enumerable.Range(0, 40).Select(i => "line " + i.ToString("D2") + " " + new string('x', 68)).ToArray();
            // 300 nine-digit numbers each with a space: 3000 characters, far longer than one read.
            string longText = string.Concat(Enumerable.Range(0, 300).Select(i => i.ToString("D9") + " "));
            string fullRead = new string('y', 1020); // With its head, a line of exactly one full read.
            // The CR LF endings pass only if the CR is kept out of the message, since Event needs
            // "; log name=" right after the text.
            byte[] longLines = Encoding.ASCII.GetBytes("<13>" + longText + "\r\n<13>" + fullRead + "\r\n<13>after the long line\r\n");

            using (TcpClient first = new TcpClient("127.0.0.1", m_port))
            using (TcpClient second = new TcpClient("127.0.0.1", m_port))
            {
                first.GetStream().Write(Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => "<13>" + l + "\n"))));
                // Sent in 700-byte pieces 50 ms apart, so the plug-in must join lines split across
                // writes.
                for (int i = 0; i < longLines.Length; i += 700)
                {
                    second.GetStream().Write(longLines, i, Math.Min(700, longLines.Length - i));
                    Thread.Sleep(50);
                }

                foreach (string line in lines)
                {
                    Event(line);
                }
                Event(longText);
                Event(fullRead);
                Event("after the long line");

                // A client that ends its side sees the plug-in close the connection.
                first.Client.Shutdown(SocketShutdown.Send);
                // Receive throws after five seconds rather than hanging if the plug-in never
                // closes; 0 bytes is the orderly close.
                first.Client.ReceiveTimeout = 5000;
                Assert.Equal(0, first.Client.Receive(new byte[1]));
            }
            // Exactly three oversized notices, though every line above still came out whole.
            Assert.Equal(3, Count("Oversized message detected!"));
        }

        [Fact]
        public void BsdLinesAreParsedByTheFirstMatchingFormatOfTheSendersSchema()
        {
            // PRI 13 gives "1.5" and PRI 4 gives "0.4" for the formats' PriorityRegex; the lines
            // end in log names BSD#1 and BSD#0.
            ComputersManager.Computers.Add(new Computer { Address = "127.0.0.1", Schema = 1 });
            Start(1);
            SendUdp(Encoding.UTF8.GetBytes("<13>Dec 13 11:40:28 myhost app[42]: user line"));
            SendUdp(Encoding.UTF8.GetBytes("<4>Dec 13 11:40:29 myhost kernel[7]: kernel line"));
            SendUdp(Encoding.UTF8.GetBytes("<13>not a bsd line"));

            // The expected timestamp is today at 11:40:28, so the month and day in the line do not
            // set the date.
            Assert.EndsWith("log name=BSD#1; timestamp=" + DateTime.Today.Add(new TimeSpan(11, 40, 28)) + "; host=myhost; program=app; pid=42",
                Event("Dec 13 11:40:28 myhost app[42]: user line"));
            Assert.Contains("; log name=BSD#0; ", Event("Dec 13 11:40:29 myhost kernel[7]: kernel line"));
            Assert.EndsWith("message=not a bsd line; log name=Plain#0", Event("not a bsd line"));
        }

        [Fact]
        public void FieldsThatDoNotFitAreLeftOutOrDefaultedAndASchemaPastTheListIsSkipped()
        {
            ComputersManager.Computers.Add(new Computer { Address = "127.0.0.1", Schema = 1 });
            // A string field aimed at severity, which the events table holds as Int32, so it must
            // not replace the PRI severity.
            Field clash = new Field { Name = "severity", Type = TypeCode.String, GroupName = "host" };
            // The schemas are loaded once per process and shared, hence the removal in finally.
            SchemaCollection.Instance.Schemas[1].Fields.Add(clash);
            try
            {
                Start(1);
                SendUdp(Encoding.UTF8.GetBytes("<13>Dec 13 25:61:99 myhost app[99999999999]: bad values"));
                string row = Event("Dec 13 25:61:99 myhost app[99999999999]: bad values");

                Assert.Contains("severity=5;", row);
                // An overflowing pid is stored as 0 and the impossible time as the current UTC
                // time.
                Assert.EndsWith("; host=myhost; program=app; pid=0", row);
                DateTime stamp = DateTime.Parse(Regex.Match(row, "timestamp=([^;]+);").Groups[1].Value);
                Assert.InRange(stamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

                ComputersManager.Computers[0].Schema = 2;
                SendUdp(Encoding.UTF8.GetBytes("<13>past the schemas"));
                // Schema 2 is past the list, so the message is logged and dropped.
                WaitFor("Invalid parse schema.");
                Assert.DoesNotContain(Events, e => e.Contains("past the schemas"));
            }
            finally
            {
                SchemaCollection.Instance.Schemas[1].Fields.Remove(clash);
            }
        }

        [Fact]
        public void SendersAreFilteredNamedAndDecodedByTheirComputerSettings()
        {
            // Codepage 1251 makes the bytes decode in that codepage, and the name replaces the
            // address in events.
            ComputersManager.Computers.Add(new Computer { Address = "127.0.0.1", Name = "cyrillic-box", Codepage = 1251 });
            LogicProcessor.BlackList.Add("127.0.0.1");
            Start(1);
            SendUdp(Encoding.UTF8.GetBytes("<13>black listed"));
            // The counts 1 and 2 tell the two rejections apart; a non-empty white list without the
            // sender rejects it too.
            WaitFor("did not passed black/white list test", 1);

            LogicProcessor.BlackList.Clear();
            LogicProcessor.WhiteList.Add("10.0.0.1");
            SendUdp(Encoding.UTF8.GetBytes("<13>not white listed"));
            WaitFor("did not passed black/white list test", 2);

            LogicProcessor.WhiteList.Add("127.0.0.1");
            SendUdp(Encoding.GetEncoding(1251).GetBytes("<13>Привет, мир"));
            Assert.StartsWith("EVENT monitored machine=cyrillic-box;", Event("Привет, мир"));
            Assert.DoesNotContain(Events, e => e.Contains(" listed"));
        }

        private object Send(string dataProtocol)
        {
            return m_plugin.ProcessData(dataProtocol, null, false, "tests", false);
        }

        // Starts the plug-in and waits until both listeners have started the given number of times.
        private void Start(int times)
        {
            Assert.Equal(NotStopped, Send("SyslogStartServer"));
            WaitFor("Listening for events on UDP.", times);
            WaitFor("Started listening for tcp clients.", times);
        }

        private void SendUdp(byte[] datagram)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Send(datagram, datagram.Length, "127.0.0.1", m_port);
            }
        }

        // What the console got since the test began.
        private string Output
        {
            get
            {
                lock (s_console)
                {
                    return s_output.ToString().Substring(m_start);
                }
            }
        }

        private string[] Events
        {
            get { return Output.Split('\n').Where(l => l.StartsWith("EVENT ")).ToArray(); }
        }

        private int Count(string text)
        {
            // Escaped so dots in the text match literally.
            return Regex.Matches(Output, Regex.Escape(text)).Count;
        }

        private void WaitFor(string text, int times = 1)
        {
            // Polls every 50 ms, at most 200 times, then fails naming the text.
            for (int i = 0; i < 200 && Count(text) < times; i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(Count(text) >= times, "Not seen " + times + " times: " + text);
        }

        // Waits for the event with this whole message text and returns its line.
        private string Event(string text)
        {
            // Relies on message sitting just before log name in the row; the framing stops a text
            // matching inside a longer message.
            string field = "; message=" + text + "; log name=";
            WaitFor(field);
            return Events.First(e => e.Contains(field));
        }
    }
}
