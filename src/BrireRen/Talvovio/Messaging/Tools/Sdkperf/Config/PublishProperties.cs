using System;

using BrireRen.Talvovio.Messaging;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// What the publishers send: destinations, payloads, how many messages at what rate, and the
    /// per-message delivery settings. A negative TTL, COS_1 and false leave the message defaults.
    /// </summary>
    public class PublishProperties : ICloneable
    {
        private string[] m_topicsList;
        private string[] m_queuesList;
        private string[] m_xmlPayloadList;
        private string[] m_attachmentList;
        private int[] m_xmlSizeList;
        private int[] m_attachmentSizeList;
        private long m_numMsgsAcrossAllClients;
        private double m_msgRate;
        private bool m_msgRateIsMax;
        private MessageDeliveryMode m_msgType;
        private int m_burstDuration;
        private int m_interBurstDuration;
        private int m_sendMultiple;
        private int m_adAckImmediatelyInterval;
        private string[] m_adTransactedSessionNameList;
        private int m_adTransactionSize;
        private int m_adTransactionRollbackInterval;
        private bool m_skipFinalCommit;
        private long m_orderOffset;
        private int m_streamIdOffset;
        private string[] m_partitionKeyList;
        private bool m_pubToOne;
        private bool m_dmqEligible;
        private bool m_eliding;
        private long m_ttl;
        private UserCos m_userCos;

        public PublishProperties()
        {
            m_topicsList = new string[0];
            m_queuesList = new string[0];
            m_xmlPayloadList = new string[0];
            m_attachmentList = new string[0];
            m_xmlSizeList = new int[0];
            m_attachmentSizeList = new int[0];
            m_numMsgsAcrossAllClients = 0;
            m_msgRate = 0;
            m_msgRateIsMax = false;
            m_msgType = MessageDeliveryMode.Direct;
            m_burstDuration = 0;
            m_interBurstDuration = 0;
            m_sendMultiple = 0;
            m_adAckImmediatelyInterval = 0;
            m_adTransactedSessionNameList = new string[0];
            m_adTransactionSize = 0;
            m_adTransactionRollbackInterval = 0;
            m_skipFinalCommit = false;
            m_orderOffset = 0;
            m_streamIdOffset = 0;
            m_partitionKeyList = new string[0];
            m_pubToOne = false;
            m_dmqEligible = false;
            m_eliding = false;
            m_ttl = -1;
            m_userCos = UserCos.COS_1;
        }

        public string[] TopicsList { get { return m_topicsList; } set { m_topicsList = value; } }
        public string[] QueuesList { get { return m_queuesList; } set { m_queuesList = value; } }
        /// <summary>
        /// Files whose contents become XML payloads. Takes precedence over XmlSizeList.
        /// </summary>
        public string[] XmlPayloadList { get { return m_xmlPayloadList; } set { m_xmlPayloadList = value; } }
        /// <summary>
        /// Files whose contents become binary attachments. Takes precedence over AttachmentSizeList.
        /// </summary>
        public string[] AttachmentList { get { return m_attachmentList; } set { m_attachmentList = value; } }
        public int[] XmlSizeList { get { return m_xmlSizeList; } set { m_xmlSizeList = value; } }
        public int[] AttachmentSizeList { get { return m_attachmentSizeList; } set { m_attachmentSizeList = value; } }
        public long NumMsgsAcrossAllClients { get { return m_numMsgsAcrossAllClients; } set { m_numMsgsAcrossAllClients = value; } }
        /// <summary>
        /// Messages per second per publisher; 0 means unthrottled.
        /// </summary>
        public double MsgRate { get { return m_msgRate; } set { m_msgRate = value; } }
        public bool MsgRateIsMax { get { return m_msgRateIsMax; } set { m_msgRateIsMax = value; } }
        public MessageDeliveryMode MsgType { get { return m_msgType; } set { m_msgType = value; } }
        /// <summary>
        /// Seconds of publishing and of pause in bursty mode; bursts run only when both are above 0.
        /// </summary>
        public int BurstDuration { get { return m_burstDuration; } set { m_burstDuration = value; } }
        public int InterBurstDuration { get { return m_interBurstDuration; } set { m_interBurstDuration = value; } }
        /// <summary>
        /// Above 0, messages are sent in vectors of this many.
        /// </summary>
        public int SendMultiple { get { return m_sendMultiple; } set { m_sendMultiple = value; } }
        /// <summary>
        /// Above 0, every message whose id is a multiple of it asks for an immediate ack.
        /// </summary>
        public int ADAckImmediatelyInterval { get { return m_adAckImmediatelyInterval; } set { m_adAckImmediatelyInterval = value; } }
        public string[] ADTransactedSessionNameList { get { return m_adTransactedSessionNameList; } set { m_adTransactedSessionNameList = value; } }
        public int ADTransactionSize { get { return m_adTransactionSize; } set { m_adTransactionSize = value; } }
        public int ADTransactionRollbackInterval { get { return m_adTransactionRollbackInterval; } set { m_adTransactionRollbackInterval = value; } }
        public bool SkipFinalCommit { get { return m_skipFinalCommit; } set { m_skipFinalCommit = value; } }
        /// <summary>
        /// Added to every message id, so message n carries id n + OrderOffset.
        /// </summary>
        public long OrderOffset { get { return m_orderOffset; } set { m_orderOffset = value; } }
        /// <summary>
        /// Added to the client id to give the stream id; 0 gives each client its own stream and a
        /// negative value sends no stream id.
        /// </summary>
        public int StreamIdOffset { get { return m_streamIdOffset; } set { m_streamIdOffset = value; } }
        public string[] PartitionKeyList { get { return m_partitionKeyList; } set { m_partitionKeyList = value; } }
        public bool PubToOne { get { return m_pubToOne; } set { m_pubToOne = value; } }
        public bool DMQEligible { get { return m_dmqEligible; } set { m_dmqEligible = value; } }
        public bool Eliding { get { return m_eliding; } set { m_eliding = value; } }
        /// <summary>
        /// Time to live of each message; a negative value leaves it unset.
        /// </summary>
        public long TTL { get { return m_ttl; } set { m_ttl = value; } }
        public UserCos UserCos { get { return m_userCos; } set { m_userCos = value; } }

        /// <summary>
        /// A copy with its own arrays.
        /// </summary>
        public object Clone()
        {
            PublishProperties copy = (PublishProperties)this.MemberwiseClone();
            copy.m_topicsList = _CopyOf(m_topicsList);
            copy.m_queuesList = _CopyOf(m_queuesList);
            copy.m_xmlPayloadList = _CopyOf(m_xmlPayloadList);
            copy.m_attachmentList = _CopyOf(m_attachmentList);
            copy.m_xmlSizeList = _CopyOf(m_xmlSizeList);
            copy.m_attachmentSizeList = _CopyOf(m_attachmentSizeList);
            copy.m_adTransactedSessionNameList = _CopyOf(m_adTransactedSessionNameList);
            copy.m_partitionKeyList = _CopyOf(m_partitionKeyList);
            return copy;
        }

        private static T[] _CopyOf<T>(T[] source)
        {
            return (source == null) ? null : (T[])source.Clone();
        }
    }
}
