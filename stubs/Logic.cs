// Stand-in for the host's logic: events are written to standard output, one line of column=value
// pairs each, and the black and white lists decide which computers are heard.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DLibCommon.Row;

namespace Logic
{
    public static class LogicProcessor
    {
        public static List<string> WhiteList = new List<string>();
        public static List<string> BlackList = new List<string>();

        public static void ProcessEventsAsync(List<DRow> rows)
        {
            // Copied at once: the caller clears the list right after the call.
            List<DRow> events = new List<DRow>(rows);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (DRow row in events)
                {
                    System.Console.WriteLine("EVENT " + string.Join("; ", row.Values.Select(v => v.Key + "=" + v.Value)));
                }
            });
        }

        public static bool TestWhiteBlackListForSyslog(string computer)
        {
            return !BlackList.Contains(computer) && (WhiteList.Count == 0 || WhiteList.Contains(computer));
        }
    }
}
