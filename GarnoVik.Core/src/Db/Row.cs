/*
 * Read-only wrappers for query results. Row maps column names to raw values and converts them on
 * demand, with null reading as 0, 0.0 or false. Rows holds the list of Row objects, and a null
 * list is treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarnoVik.Core.Db
{
    /// <summary>单行结果。值可能为 null / long / double / string / byte[]。</summary>
    public sealed class Row
    {
        private readonly Dictionary<string, object> _values;

        public Row(Dictionary<string, object> values) { _values = values; }

        public object Get(string col)
        {
            object v;
            // An unknown column name and a SQL NULL both read as null, and Has is the way to tell
            // them apart.
            return _values.TryGetValue(col, out v) ? v : null;
        }

        public bool Has(string col) { return _values.ContainsKey(col); }

        public bool IsNull(string col) { return Get(col) == null; }

        public string GetString(string col)
        {
            object v = Get(col);
            return v == null ? null : v.ToString();
        }

        public long GetLong(string col)
        {
            object v = Get(col);
            if (v == null) return 0L;
            if (v is long) return (long)v;
            // Doubles are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
            if (v is double) return (long)(double)v;
            var conv = v as IConvertible;
            // Strings are IConvertible, so numeric text such as "42" converts here using the
            // invariant culture.
            if (conv != null) return conv.ToInt64(CultureInfo.InvariantCulture);
            // 兜底分支：按文本解析。
            return long.Parse(v.ToString().Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Narrows the long by a plain cast.
        /// </summary>
        public int GetInt(string col) { return (int)GetLong(col); }

        public double GetDouble(string col)
        {
            object v = Get(col);
            if (v == null) return 0d;
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            var conv = v as IConvertible;
            if (conv != null) return conv.ToDouble(CultureInfo.InvariantCulture);
            return double.Parse(v.ToString().Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any nonzero value is true. Null and a missing column read as 0 and so as false.
        /// </summary>
        public bool GetBoolean(string col) { return GetLong(col) != 0; }

        public IEnumerable<string> Columns() { return _values.Keys; }
    }

    /// <summary>结果集(取不到时返回 null / 空)。</summary>
    public sealed class Rows : IEnumerable<Row>
    {
        private readonly List<Row> _list;

        /// <summary>
        /// A null list becomes an empty one, so Count and enumeration work without a null check.
        /// </summary>
        public Rows(List<Row> list) { _list = list ?? new List<Row>(); }

        public int Count { get { return _list.Count; } }

        public bool IsEmpty() { return _list.Count == 0; }

        public Row First() { return _list.Count == 0 ? null : _list[0]; }

        /// <summary>
        /// Unlike First, an out-of-range index throws instead of returning null.
        /// </summary>
        public Row Get(int index) { return _list[index]; }

        public IEnumerator<Row> GetEnumerator() { return _list.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _list.GetEnumerator(); }
    }
}
