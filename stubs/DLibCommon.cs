// Stand-in for the host's database rows and tables: a row keeps its values by column, and a column
// that its table lacks is added to the table with the value's TypeCode, as the database grows it on insert.
using System;
using System.Collections.Generic;
using DLibCommon.Table;

namespace DLibCommon.Table
{
    public class TableInfo
    {
        private readonly List<string> m_names = new List<string>();
        private readonly List<TypeCode> m_types = new List<TypeCode>();

        public bool HasCol(string name)
        {
            return m_names.Contains(name);
        }

        public int GetColNoByName(string name)
        {
            return m_names.IndexOf(name);
        }

        public TypeCode GetColumnType(int column)
        {
            return m_types[column];
        }

        public void AddCol(string name, TypeCode type)
        {
            m_names.Add(name);
            m_types.Add(type);
        }
    }
}

namespace DLibCommon.Row
{
    public class DRow
    {
        public readonly TableInfo TableInfo;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public DRow(TableInfo tableInfo)
        {
            TableInfo = tableInfo;
        }

        public void SetValue(string column, object value)
        {
            if (!TableInfo.HasCol(column))
            {
                TableInfo.AddCol(column, Convert.GetTypeCode(value));
            }
            Values[column] = value;
        }
    }
}
