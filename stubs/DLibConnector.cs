// Stand-in for the host's database connector: new rows of the main database's tables.
using System;
using System.Collections.Generic;
using DLibCommon.Row;
using DLibCommon.Table;

namespace DLibConnector
{
    public static class DLibAPI
    {
        private static readonly Dictionary<string, TableInfo> s_tables = new Dictionary<string, TableInfo>
        {
            { "events", NewTable(new[] { "monitored machine", "log format", "log name", "message" },
                                 new[] { "event id", "severity", "facility" }, new[] { "date", "time" }) },
        };

        private static TableInfo NewTable(string[] strings, string[] ints, string[] dates)
        {
            TableInfo table = new TableInfo();
            Array.ForEach(strings, name => table.AddCol(name, TypeCode.String));
            Array.ForEach(ints, name => table.AddCol(name, TypeCode.Int32));
            Array.ForEach(dates, name => table.AddCol(name, TypeCode.DateTime));
            return table;
        }

        public static DRow MainDBaseGetRow(string table)
        {
            return new DRow(s_tables[table]);
        }
    }
}
