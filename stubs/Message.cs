// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Text;
using BrireRen.Talvovio.Messaging.Cache;
using BrireRen.Talvovio.Messaging.SDT;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// A message. The sender sets content and publish options; the router sets the receive-side
    /// fields (ids, redelivered, cache status, consumer ids) on the receiver's own copy.
    /// </summary>
    public interface IMessage : IDisposable
    {
        byte[] XmlContent { get; set; }
        byte[] BinaryAttachment { get; set; }
        byte[] UserData { get; set; }
        MessageDeliveryMode DeliveryMode { get; set; }
        IDestination Destination { get; set; }
        UserCos UserCos { get; set; }
        bool DeliverToOne { get; set; }
        bool DMQEligible { get; set; }
        long TimeToLive { get; set; }
        bool ElidingEligible { get; set; }
        bool AckImmediately { get; set; }
        /// <summary>
        /// Any object; handed back in the Acknowledgement or RejectedMessageError event.
        /// </summary>
        object CorrelationKey { get; set; }
        /// <summary>
        /// Creates an empty user property map on the message (replacing any earlier one).
        /// </summary>
        IMapContainer CreateUserPropertyMap();
        /// <summary>
        /// The user property map, or null when the message has none.
        /// </summary>
        IMapContainer UserPropertyMap { get; }
        long ADMessageId { get; }
        IReplicationGroupMessageId ReplicationGroupMessageId { get; }
        bool Redelivered { get; }
        bool DiscardIndication { get; }
        MessageCacheStatus CacheStatus { get; }
        List<long> ConsumerIdList { get; }
        void Reset();
        string Dump();
    }

    /// <summary>
    /// The message implementation. Messages handed to the application are counted by
    /// ContextFactory until disposed; the router's own copies are not.
    /// </summary>
    internal sealed class Message : IMessage
    {
        private readonly bool m_counted;
        private bool m_disposed;
        private byte[] m_xml;
        private byte[] m_attachment;
        private byte[] m_userData;
        private MapContainer m_userMap;
        private MapContainer m_interop;

        internal Message(bool counted)
        {
            m_counted = counted;
            if (counted)
                ContextFactory.CountAlloc(MessageLevelStatistic.ALLOC_MSGS, 1);
            Reset();
        }

        public byte[] XmlContent { get { return m_xml; } set { m_xml = SetBlock(m_xml, value); } }
        public byte[] BinaryAttachment { get { return m_attachment; } set { m_attachment = SetBlock(m_attachment, value); } }
        public byte[] UserData { get { return m_userData; } set { m_userData = SetBlock(m_userData, value); } }
        public MessageDeliveryMode DeliveryMode { get; set; }
        public IDestination Destination { get; set; }
        public UserCos UserCos { get; set; }
        public bool DeliverToOne { get; set; }
        public bool DMQEligible { get; set; }
        public long TimeToLive { get; set; }
        public bool ElidingEligible { get; set; }
        public bool AckImmediately { get; set; }
        public object CorrelationKey { get; set; }
        public long ADMessageId { get; internal set; }
        public IReplicationGroupMessageId ReplicationGroupMessageId { get; internal set; }
        public bool Redelivered { get; internal set; }
        public bool DiscardIndication { get; internal set; }
        public MessageCacheStatus CacheStatus { get; internal set; }
        public List<long> ConsumerIdList { get; internal set; }

        public IMapContainer UserPropertyMap
        {
            get
            {
                if (m_userMap != null)
                    m_userMap.Close();
                return m_userMap;
            }
        }

        /// <summary>
        /// Structured content of the interop messages (InteropTest); src/ never writes it.
        /// </summary>
        internal MapContainer UserMap { get { return m_userMap; } }
        internal MapContainer Interop { get { return m_interop; } set { m_interop = SetMap(m_interop, value); } }
        /// <summary>
        /// Session that published this router copy (for no-local and request/reply).
        /// </summary>
        internal Session Sender { get; set; }
        /// <summary>
        /// Set on requests: the id the reply must carry to reach the waiting requester.
        /// </summary>
        internal string RequestId { get; set; }
        internal DateTime SendTime { get; set; }
        /// <summary>
        /// The spooled entry a browsed copy came from, for IBrowser.Remove.
        /// </summary>
        internal object BrowsedEntry { get; set; }

        internal int Size
        {
            get
            {
                return (m_xml == null ? 0 : m_xml.Length) + (m_attachment == null ? 0 : m_attachment.Length) +
                       (m_userData == null ? 0 : m_userData.Length);
            }
        }

        public IMapContainer CreateUserPropertyMap()
        {
            m_userMap = SetMap(m_userMap, new MapContainer());
            return m_userMap;
        }

        public void Reset()
        {
            XmlContent = null;
            BinaryAttachment = null;
            UserData = null;
            m_userMap = SetMap(m_userMap, null);
            Interop = null;
            DeliveryMode = MessageDeliveryMode.Direct;
            Destination = null;
            UserCos = UserCos.COS_1;
            DeliverToOne = false;
            DMQEligible = false;
            TimeToLive = 0;
            ElidingEligible = false;
            AckImmediately = false;
            CorrelationKey = null;
            ADMessageId = 0;
            ReplicationGroupMessageId = null;
            Redelivered = false;
            DiscardIndication = false;
            CacheStatus = MessageCacheStatus.LIVE;
            ConsumerIdList = null;
            Sender = null;
            RequestId = null;
            BrowsedEntry = null;
        }

        public void Dispose()
        {
            if (m_disposed)
                return;
            Reset();
            m_disposed = true;
            if (m_counted)
                ContextFactory.CountAlloc(MessageLevelStatistic.ALLOC_MSGS, -1);
        }

        /// <summary>
        /// A copy of every field; counted copies are the ones handed to the application.
        /// </summary>
        internal Message Copy(bool counted)
        {
            Message m = new Message(counted);
            m.XmlContent = m_xml;
            m.BinaryAttachment = m_attachment;
            m.UserData = m_userData;
            m.m_userMap = m.SetMap(null, m_userMap == null ? null : m_userMap.Copy());
            m.Interop = m_interop == null ? null : m_interop.Copy();
            m.DeliveryMode = DeliveryMode;
            m.Destination = Destination;
            m.UserCos = UserCos;
            m.DeliverToOne = DeliverToOne;
            m.DMQEligible = DMQEligible;
            m.TimeToLive = TimeToLive;
            m.ElidingEligible = ElidingEligible;
            m.AckImmediately = AckImmediately;
            m.CorrelationKey = CorrelationKey;
            m.ADMessageId = ADMessageId;
            m.ReplicationGroupMessageId = ReplicationGroupMessageId;
            m.Redelivered = Redelivered;
            m.DiscardIndication = DiscardIndication;
            m.CacheStatus = CacheStatus;
            m.ConsumerIdList = ConsumerIdList == null ? null : new List<long>(ConsumerIdList);
            m.Sender = Sender;
            m.RequestId = RequestId;
            m.SendTime = SendTime;
            return m;
        }

        public string Dump()
        {
            object[] fields = { "Destination", Destination, "Delivery Mode", DeliveryMode, "Class Of Service", UserCos,
                "AD Message Id", ADMessageId, "Replication Group Msg Id", ReplicationGroupMessageId, "Correlation Key", CorrelationKey,
                "Redelivered", Redelivered, "Deliver To One", DeliverToOne, "DMQ Eligible", DMQEligible, "Eliding Eligible", ElidingEligible,
                "Time To Live", TimeToLive, "Discard Indication", DiscardIndication, "Cache Status", CacheStatus,
                "Consumer Ids", ConsumerIdList == null ? null : String.Join(",", ConsumerIdList), "User Property Map", m_userMap,
                "Structured Content", m_interop };
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < fields.Length; i += 2)
            {
                if (fields[i + 1] != null)
                    s.AppendFormat("{0,-27}{1}\n", String.Format("{0}:", fields[i]), fields[i + 1]);
            }
            AppendBlock(s, "XML Content", m_xml);
            AppendBlock(s, "Binary Attachment", m_attachment);
            AppendBlock(s, "User Data", m_userData);
            return s.ToString();
        }

        private static void AppendBlock(StringBuilder s, string name, byte[] block)
        {
            if (block == null)
                return;
            s.AppendFormat("{0,-27}len={1}: ", String.Format("{0}:", name), block.Length);
            for (int i = 0; i < block.Length && i < 64; i++)
            {
                char c = (char)block[i];
                s.Append(c >= ' ' && c < 127 ? c : '.');
            }
            s.Append(block.Length > 64 ? "...\n" : "\n");
        }

        /// <summary>
        /// Keeps the message's own copy of a data block and updates the data block counters.
        /// </summary>
        private byte[] SetBlock(byte[] old, byte[] value)
        {
            if (m_counted)
            {
                ContextFactory.CountBlock(old, -1);
                ContextFactory.CountBlock(value, 1);
            }
            return value == null ? null : (byte[])value.Clone();
        }

        private MapContainer SetMap(MapContainer old, MapContainer value)
        {
            if (m_counted)
            {
                ContextFactory.CountAlloc(MessageLevelStatistic.ALLOC_CONTAINERS,
                    (value == null ? 0 : value.CountTree()) - (old == null ? 0 : old.CountTree()));
            }
            return value;
        }
    }
}
