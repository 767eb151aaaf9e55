// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Text;

namespace BrireRen.Talvovio.Messaging.SDT
{
    /// <summary>
    /// One value of a structured-data container.
    /// </summary>
    public interface ISDTField
    {
        object Value { get; }
    }

    /// <summary>
    /// A map of named structured-data fields, filled with Add* and read in order with
    /// HasNext/GetNext.
    /// </summary>
    public interface IMapContainer
    {
        void AddInt32(string key, int value);
        void AddInt64(string key, long value);
        void AddBool(string key, bool value);
        void AddString(string key, string value);
        bool HasNext();
        KeyValuePair<string, ISDTField> GetNext();
        /// <summary>
        /// Ends this use of the map; its content stays with the message and reading starts over.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// A field value: int, long, bool, string, byte[] or MapContainer.
    /// </summary>
    internal sealed class SDTField : ISDTField
    {
        internal SDTField(object value) { Value = value; }
        public object Value { get; private set; }
        public override string ToString()
        {
            byte[] bytes = Value as byte[];
            return bytes != null ? String.Format("bytes[{0}]", bytes.Length) : String.Format("{0}", Value);
        }
    }

    /// <summary>
    /// The map used for user property maps and for the interop structured content. Values are
    /// int, long, bool, string, byte[] or a nested MapContainer.
    /// </summary>
    internal sealed class MapContainer : IMapContainer
    {
        private List<KeyValuePair<string, ISDTField>> m_fields = new List<KeyValuePair<string, ISDTField>>();
        private int m_pos;

        public void AddInt32(string key, int value) { Add(key, value); }
        public void AddInt64(string key, long value) { Add(key, value); }
        public void AddBool(string key, bool value) { Add(key, value); }
        public void AddString(string key, string value) { Add(key, value); }
        internal void AddBytes(string key, byte[] value) { Add(key, value); }
        internal void AddMap(string key, MapContainer value) { Add(key, value); }

        public bool HasNext() { return m_pos < m_fields.Count; }

        public KeyValuePair<string, ISDTField> GetNext()
        {
            if (m_pos >= m_fields.Count)
                throw new InvalidOperationException("No more fields in the map");
            return m_fields[m_pos++];
        }

        public void Close() { m_pos = 0; }

        internal IList<KeyValuePair<string, ISDTField>> Fields { get { return m_fields; } }

        /// <summary>
        /// The value stored under key, or null.
        /// </summary>
        internal object Get(string key)
        {
            foreach (KeyValuePair<string, ISDTField> pair in m_fields)
            {
                if (pair.Key == key)
                    return pair.Value.Value;
            }
            return null;
        }

        /// <summary>
        /// A deep copy: byte arrays and nested maps are copied too.
        /// </summary>
        internal MapContainer Copy()
        {
            MapContainer copy = new MapContainer();
            foreach (KeyValuePair<string, ISDTField> pair in m_fields)
            {
                object value = pair.Value.Value;
                if (value is byte[])
                    value = ((byte[])value).Clone();
                else if (value is MapContainer)
                    value = ((MapContainer)value).Copy();
                copy.Add(pair.Key, value);
            }
            return copy;
        }

        /// <summary>
        /// Number of containers in this tree (itself and nested maps), for the allocation counters.
        /// </summary>
        internal int CountTree()
        {
            int n = 1;
            foreach (KeyValuePair<string, ISDTField> pair in m_fields)
            {
                MapContainer nested = pair.Value.Value as MapContainer;
                if (nested != null)
                    n += nested.CountTree();
            }
            return n;
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder("{");
            foreach (KeyValuePair<string, ISDTField> pair in m_fields)
                s.AppendFormat("{0}{1}={2}", s.Length > 1 ? ", " : "", pair.Key, pair.Value);
            return s.Append("}").ToString();
        }

        private void Add(string key, object value)
        {
            m_fields.Add(new KeyValuePair<string, ISDTField>(key, new SDTField(value)));
        }
    }
}
