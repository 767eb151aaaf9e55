using System;

using BrireRen.Talvovio.Messaging;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// One message a publisher sends, reused for many sends: its payloads, its destination and
    /// the tool data (order, latency and CRC fields) that is refreshed before each send.
    ///
    /// Tool data is carried either in a user property map or, when the client calls
    /// UpdateAttachmentForToolData, at the front of the binary attachment. In the second case the
    /// attachment that is sent is the encoded ToolData followed by the message's own attachment
    /// bytes. The own bytes are kept apart and never written to, so the attachment is rebuilt from
    /// them on every send and never grows.
    /// </summary>
    public class MsgProperties : ICloneable
    {
        /// <summary>
        /// The value CscsmpClient.UpdateToolData puts into ToolData.CrcBinAttach, when tool data
        /// goes into the attachment, just before it takes ToolData.EncodedSize as the offset of
        /// its CRC; the real CRC replaces it right after.
        /// </summary>
        internal const int CRC_PLACEHOLDER = 0x01;

        private byte[] m_xmlPayload;
        /// <summary>
        /// The message's own attachment, as set by the caller. Never written to, so it may be
        /// shared with other messages.
        /// </summary>
        private byte[] m_attachment;
        /// <summary>
        /// The attachment as sent once tool data is carried in it: m_toolDataSize bytes of encoded
        /// tool data, then the bytes of m_attachment. Null until UpdateAttachmentForToolData has
        /// run, and again after Attachment is set. A new array is built for every send, so a
        /// message that still refers to an earlier one never sees it change.
        /// </summary>
        private byte[] m_toolDataAttachment;
        /// <summary>
        /// Length of the encoded tool data at the front of m_toolDataAttachment.
        /// </summary>
        private int m_toolDataSize;
        private ITopic m_topic;
        private IQueue m_queue;
        private int m_sdmId;
        private ToolData m_toolData;
        private bool m_adAckImmediately;
        private string m_partitionKey;

        public MsgProperties()
        {
            m_xmlPayload = null;
            m_attachment = null;
            m_toolDataAttachment = null;
            m_toolDataSize = 0;
            m_topic = null;
            m_queue = null;
            m_sdmId = 0;
            m_toolData = new ToolData();
            m_adAckImmediately = false;
            m_partitionKey = null;
        }

        public byte[] XmlPayload { get { return m_xmlPayload; } set { m_xmlPayload = value; } }

        /// <summary>
        /// The binary attachment to send. While tool data is not carried in the attachment (none
        /// yet, or carried in user properties) this is the message's own attachment, null if it
        /// has none. Once it is, this is the encoded ToolData followed by the own attachment
        /// bytes, so the bytes from ToolData.EncodedSize to the end are the own attachment. That
        /// layout is made by UpdateAttachmentForToolData, or already here when the client's CRC
        /// placeholder shows that it is about to take the CRC from EncodedSize. Setting it
        /// replaces the own attachment and drops the tool data layout.
        /// </summary>
        public byte[] Attachment
        {
            get
            {
                // The client marks the attachment case by putting CRC_PLACEHOLDER into the binary
                // CRC before it takes EncodedSize and then the CRC of this attachment from that
                // offset. The layout is made here, with a tool data block of exactly that size,
                // so the CRC covers the own bytes from the first send on.
                if (m_attachment != null && m_toolData.CrcBinAttach == CRC_PLACEHOLDER &&
                    (m_toolDataAttachment == null || m_toolDataSize != m_toolData.EncodedSize))
                {
                    _BuildToolDataAttachment();
                }
                if (m_toolDataAttachment != null)
                {
                    return m_toolDataAttachment;
                }
                return m_attachment;
            }
            set
            {
                m_attachment = value;
                m_toolDataAttachment = null;
                m_toolDataSize = 0;
            }
        }

        public ITopic Topic { get { return m_topic; } set { m_topic = value; } }
        public IQueue Queue { get { return m_queue; } set { m_queue = value; } }
        /// <summary>
        /// Id of the structured-data message sent in place of this one under the SDM check.
        /// </summary>
        public int SdmId { get { return m_sdmId; } set { m_sdmId = value; } }
        /// <summary>
        /// This message's own tool data; a clone gets its own copy.
        /// </summary>
        public ToolData ToolData { get { return m_toolData; } }
        public bool ADAckImmediately { get { return m_adAckImmediately; } set { m_adAckImmediately = value; } }
        /// <summary>
        /// Partition key sent with the message; null when unset.
        /// </summary>
        public string PartitionKey { get { return m_partitionKey; } set { m_partitionKey = value; } }

        /// <summary>
        /// Puts the current ToolData at the front of the attachment: Attachment becomes a new array
        /// holding the encoded ToolData followed by the message's own attachment bytes (just the
        /// encoded ToolData when there are none). Its length is ToolData.EncodedSize plus the own
        /// attachment length on every call, however often the message is sent.
        ///
        /// The binary CRC in the tool data must cover exactly the own attachment bytes, because the
        /// receiver takes it from the end of the decoded tool data. The client takes it before
        /// this call, over Attachment from ToolData.EncodedSize, which the Attachment getter has
        /// laid out for it. If that range cannot have been the own bytes (Attachment had no tool
        /// data block of the current size, e.g. the CRC was set without the client's placeholder),
        /// the CRC is taken again here over the own bytes.
        /// </summary>
        public void UpdateAttachmentForToolData()
        {
            if (m_toolData.HasCrcBinAttach() && m_attachment != null && m_attachment.Length > 0 &&
                (m_toolDataAttachment == null || m_toolDataSize != m_toolData.EncodedSize))
            {
                // A CRC of 0 drops the field; EncodedSize is read again when building.
                m_toolData.CrcBinAttach = Crc32.GetCrc32(m_attachment);
            }
            _BuildToolDataAttachment();
        }

        /// <summary>
        /// Builds a new array of the encoded current ToolData followed by the own attachment bytes
        /// and makes it the attachment that is sent.
        /// </summary>
        private void _BuildToolDataAttachment()
        {
            int ownLength = (m_attachment == null) ? 0 : m_attachment.Length;
            int toolDataSize = m_toolData.EncodedSize;
            byte[] attachment = new byte[toolDataSize + ownLength];
            m_toolData.Encode(attachment);
            if (ownLength > 0)
            {
                Buffer.BlockCopy(m_attachment, 0, attachment, toolDataSize, ownLength);
            }

            m_toolDataAttachment = attachment;
            m_toolDataSize = toolDataSize;
        }

        /// <summary>
        /// A copy with its own arrays and its own ToolData holding the same values, so tool data
        /// updates on one never reach the other.
        /// </summary>
        public object Clone()
        {
            MsgProperties copy = (MsgProperties)this.MemberwiseClone();
            copy.m_xmlPayload = _CopyOf(m_xmlPayload);
            copy.m_attachment = _CopyOf(m_attachment);
            copy.m_toolDataAttachment = _CopyOf(m_toolDataAttachment);
            copy.m_toolData = _CopyOf(m_toolData);
            return copy;
        }

        private static byte[] _CopyOf(byte[] source)
        {
            return (source == null) ? null : (byte[])source.Clone();
        }

        /// <summary>
        /// A new ToolData with the same fields. Latency is copied only when present, because
        /// setting it marks it present.
        /// </summary>
        private static ToolData _CopyOf(ToolData source)
        {
            ToolData copy = new ToolData();
            copy.MsgId = source.MsgId;
            copy.StreamId = source.StreamId;
            copy.CrcBinAttach = source.CrcBinAttach;
            copy.CrcXmlPayload = source.CrcXmlPayload;
            copy.Republished = source.Republished;
            if (source.HasLatency())
            {
                copy.Latency = source.Latency;
            }
            return copy;
        }
    }
}
