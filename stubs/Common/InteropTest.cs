// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using BrireRen.Talvovio.Messaging.SDT;

namespace BrireRen.Talvovio.Messaging.Common
{
    /// <summary>
    /// Structured-data interop messages: createMessageByNumber builds a message whose structured
    /// content (int, long, bool, string, bytes and a nested map) is derived from its id;
    /// validateRecvMsg rebuilds the content for the id a received message carries and compares.
    /// The content is kept in a part of the message that src/ does not write, and travels with it.
    /// </summary>
    public static class InteropTest
    {
        public const int MIN_INTEROP_ID = 1;
        public const int MAX_INTEROP_ID = 24;

        private const string ID_FIELD = "interopId";
        private const string TIMESTAMP_FIELD = "sendTimestamp";

        /// <summary>
        /// When set, the send timestamp of a received message is not checked.
        /// </summary>
        public static bool IgnoreGeneratedSendTimestamps { get; set; }

        /// <summary>
        /// Nothing to prepare: the content is derived from the id.
        /// </summary>
        public static void initTests()
        {
        }

        public static void cleanupTests()
        {
        }

        public static IMessage createMessageByNumber(int id)
        {
            if (id < MIN_INTEROP_ID || id > MAX_INTEROP_ID)
                throw new ArgumentOutOfRangeException("id", id, "No interop message with this id");
            Message msg = new Message(true);
            MapContainer content = BuildContent(id);
            content.AddInt64(TIMESTAMP_FIELD, DateTime.UtcNow.Ticks);
            msg.Interop = content;
            return msg;
        }

        /// <summary>
        /// Throws when the message has no structured content, or a field is missing or differs.
        /// </summary>
        public static void validateRecvMsg(IMessage msg)
        {
            Message m = msg as Message;
            MapContainer content = m == null ? null : m.Interop;
            if (content == null)
                throw new ApplicationException("Message carries no structured interop content");
            object id = content.Get(ID_FIELD);
            if (!(id is int) || (int)id < MIN_INTEROP_ID || (int)id > MAX_INTEROP_ID)
                throw new ApplicationException(String.Format("Invalid interop id: {0}", id));
            Compare(BuildContent((int)id), content, "");
            if (!IgnoreGeneratedSendTimestamps)
            {
                object sent = content.Get(TIMESTAMP_FIELD);
                if (!(sent is long) || (long)sent > DateTime.UtcNow.Ticks)
                    throw new ApplicationException(String.Format("Invalid send timestamp: {0}", sent));
            }
        }

        private static MapContainer BuildContent(int id)
        {
            MapContainer map = new MapContainer();
            map.AddInt32(ID_FIELD, id);
            map.AddInt64("int64", id * 1000003L - 7);
            map.AddBool("bool", id % 2 == 0);
            map.AddString("string", String.Format("interop message {0}", id));
            byte[] bytes = new byte[id * 3];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(i * 7 + id);
            map.AddBytes("bytes", bytes);
            MapContainer nested = new MapContainer();
            for (int k = 0; k <= id % 4; k++)
                nested.AddInt32(String.Format("n{0}", k), id * k);
            nested.AddString("s", new string((char)('a' + id % 26), id));
            map.AddMap("map", nested);
            return map;
        }

        private static void Compare(MapContainer expected, MapContainer actual, string path)
        {
            foreach (KeyValuePair<string, ISDTField> field in expected.Fields)
            {
                string name = path + field.Key;
                object want = field.Value.Value;
                object got = actual.Get(field.Key);
                if (got == null)
                    throw new ApplicationException(String.Format("Interop field '{0}' missing", name));
                if (want is MapContainer && got is MapContainer)
                {
                    Compare((MapContainer)want, (MapContainer)got, String.Format("{0}.", name));
                    continue;
                }
                bool same = want is byte[] ? got is byte[] && ((byte[])want).SequenceEqual((byte[])got) : want.Equals(got);
                if (!same)
                    throw new ApplicationException(String.Format("Interop field '{0}' differs: expected {1}, got {2}", name, field.Value, got));
            }
        }
    }
}
