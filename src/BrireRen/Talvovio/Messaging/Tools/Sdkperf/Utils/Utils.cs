/*
 * Supports the publishing side of a performance tool: it builds the list of messages to publish,
 * loads payload and subscription files, and supplies small helpers for comparing, looking up and
 * formatting values. GenMsgList and GenMsgListForSdm both clear the caller's list and first gather
 * their components: payloads and attachments (read through ReadFile or generated to a given size)
 * or structured-data ids, along with topics and queues. They then compute an entry count from the
 * component counts and fill the list, with entry i taking component i modulo each list's length.
 * CheckMsgPoolAllocsZero reads allocation counters from ContextFactory.Instance and reports any
 * that are nonzero. The nested enums and string-constant classes hold option values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using NLog;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils
{
    public class CommonUtils
    {
#region Utils

        /// <summary>
        /// Compares the lengths first, then each byte in order, and stops at the first difference.
        /// Two empty arrays compare equal. A null for either argument throws ArgumentException, not
        /// ArgumentNullException.
        /// </summary>
        internal static bool Compare(byte[] b1, byte[] b2)
        {
            if (b1 == null)
            {
                throw new ArgumentException("Null parameter", "b1");
            }
            if (b2 == null)
            {
                throw new ArgumentException("Null parameter", "b2");
            }

            if (b1.Length != b2.Length)
            {
                return false;
            }

            for (int index = 0; index < b1.Length; index++)
            {
                if (b1[index] != b2[index])
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Reads the message and container allocation counters and the data-block counter for each
        /// quantum, and appends one newline-terminated line for every counter that is nonzero. An
        /// empty result means every counter it read was zero.
        /// </summary>
        internal static string CheckMsgPoolAllocsZero()
        {
            StringBuilder messageBuilder = new StringBuilder();
            long value = ContextFactory.Instance.GetMessageLevelStat(MessageLevelStatistic.ALLOC_MSGS);
            if (value != 0)
            {
                messageBuilder.AppendFormat("ALLOC_MSGS {0} not equal to zero\n", value);
            }
            value = ContextFactory.Instance.GetMessageLevelStat(MessageLevelStatistic.ALLOC_CONTAINERS);
            if (value != 0)
            {
                messageBuilder.AppendFormat("ALLOC_CONTAINERS {0} not equal to zero\n", value);
            }
            // Covers quantum indexes 0 through NUM_MSG_QUANTA - 1, and each nonzero counter is
            // reported with its index.
            for (int Q = 0; Q < ContextFactory.NUM_MSG_QUANTA; Q++)
            {
                value = ContextFactory.Instance.GetQuantaLevelStat(QuantaLevelStatistic.ALLOC_DATA_BLOCKS, Q);
                if (value != 0)
                {
                    messageBuilder.AppendFormat("ALLOC_DATA_BLOCKS[{0}] {1} not equal to zero\n", Q, value);
                }
            }
            return messageBuilder.ToString();
        }

        /// <summary>
        /// Scans every element of epl, whether it sits in a key or a value position, so a value
        /// equal to key also yields true. An empty array yields false.
        /// </summary>
        internal static bool EplKeyIsPresent(string[] epl, string key)
        {
            foreach (string s in epl)
            {
                if (s == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Treats epl as alternating key and value entries and checks only the even positions. It
        /// returns the entry after the first matching key, or the empty string when no key matches,
        /// so a missing key looks the same as an empty value.
        /// </summary>
        internal static string EplGetValue(string[] epl, string key)
        {
            for (int pos = 0; pos < epl.Length; pos += 2)
            {
                if (epl[pos] == key)
                {
                    return epl[pos + 1];
                }
            }
            return "";
        }

        /// <summary>
        /// Distributes elements round-robin: element k goes to bucket k % N and keeps its order
        /// within the bucket. For example, 7 elements into 3 buckets gives sizes 3, 2 and 2. An
        /// N of zero or less returns null.
        /// </summary>
        public static List<List<T>> SplitListIntoBuckets<T>(List<T> elementsList, int N)
        {
            if (N <= 0)
            {
                return null;
            }

            // Every bucket is created before distribution, so when there are fewer elements than N
            // the leftover buckets come back as empty lists, not nulls.
            List<T>[] bucketsArray = new List<T>[N];
            for (int n = 0; n < N; n++)
            {
                bucketsArray[n] = new List<T>();
            }

            int i = 0;
            foreach (T elem in elementsList)
            {
                bucketsArray[i % N].Add(elem);
                i++;
            }

            return new List<List<T>>(bucketsArray);
        }

        /// <summary>
        /// Joins each element's ToString() with ", " and adds no trailing separator, e.g. {1, 2, 3}
        /// gives "1, 2, 3". The first flag suppresses the separator before the first element, and
        /// an empty sequence gives "".
        /// </summary>
        public static string ListToCsvString<T>(IEnumerable<T> L)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (T elem in L)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                sb.Append(elem.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes each entry as key-value in the dictionary's key enumeration order and joins the
        /// entries with ", ", e.g. {a: 1, b: 2} gives "a-1, b-2". Each value is fetched again by
        /// key through the indexer.
        /// </summary>
        public static string DictToCsvString<S, T>(IDictionary<S, T> dict)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (S key in dict.Keys)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                T value = dict[key];
                sb.Append(key.ToString() + "-" + value.ToString());
            }

            return sb.ToString();
        }
#endregion

    }   // class CommonUtils

    public class DataTypes
    {
        public enum ActiveFlowIndicationType
        {
            UNKNOWN,
            ACTIVE,
            INACTIVE
        }

        public enum EndpointType
        {
            UNKNOWN,
            DTE,
            TTE,
            DQE,
            TQE
        }
        
        public enum SubscriptionType
        {
            Unknown,
            Xpe,
            Topic,
            Auto
        }

        public class AuthenticationScheme
        {
            public const String BASIC              = @"basic";
            public const String CLIENT_CERTIFICATE = @"client-certificate";
            public const String GSS_KRB            = @"kerberos";
            public const String OAUTH2             = @"oauth2";            
        }

        public class AckEventMode
        {
            public const String PER_MSG  = @"per-message";
            public const String WINDOWED = @"windowed";
        }
    }   // class DataTypes

    /// <summary>
    /// Exception thrown by the queue when a get method has timed out.
    /// </summary>
    public class QueueTimeoutException : Exception
    {
        /// <summary>
        /// Always carries this fixed message. There is no constructor that accepts a message or an
        /// inner exception.
        /// </summary>
        public QueueTimeoutException() : base("Queue method timed out on wait.")
        {
        }
    }

    public class DiskUtils
    {
        /// <summary>
        /// Wraps generated XML payloads. The two tags together are 7 characters, and that is the
        /// smallest size GenMsgList accepts for a generated payload.
        /// </summary>
        private const string DEFAULT_PUB_XML_MSG_START_TAG = "<x>";
        private const string DEFAULT_PUB_XML_MSG_END_TAG = "</x>";

        /// <summary>
        /// The private constructor prevents instances, so every member is used statically.
        /// </summary>
        private DiskUtils() { }

        /// <summary>
        /// Creates or overwrites the file because append is false. The finally block closes the
        /// writer when Write throws. On success Close runs twice, and a second Close on a
        /// StreamWriter does not throw.
        /// </summary>
        public static void WriteFile(string fullFilePath, string contents)
        {
            TextWriter tw = null;
            try
            {
                tw = new StreamWriter(fullFilePath, false);
                tw.Write(contents);
                tw.Close();
            }
            finally
            {
                if (tw != null)
                {
                    tw.Close();
                }
            }
        }

        /// <summary>
        /// Sizes dest from the stream length, then reads 10000-byte chunks until Read returns 0 and
        /// copies each chunk at the running offset posInDest. An empty file returns an empty array.
        /// </summary>
        public static byte[] ReadFile(string fullFilePath)
        {
            // The file is opened before the try, so if OpenRead throws there is no stream to
            // close.
            Stream SourceStream = File.OpenRead(fullFilePath);
            byte[] dest = new byte[SourceStream.Length];
            try
            {
                // Use readByteCount to find out how many bytes were read
                int readBytesCount;
                int posInDest = 0;
                do
                {
                    // Create a new buffer for the chunk
                    byte[] buffer = new byte[10000];
                    // Read a chunk of bytes
                    readBytesCount = SourceStream.Read(buffer, 0, buffer.Length);
                    // Copy from buffer to end of dest
                    Array.Copy(buffer, 0, dest, posInDest, readBytesCount);
                    // Update the position in dest where more data should be copied
                    posInDest += readBytesCount;
                }
                while (readBytesCount > 0);
                SourceStream.Close();
                return dest;
            }
            finally
            {
                SourceStream.Close();
            }
        }

        /// <summary>
        /// Both message-list generators write their debug output through this logger.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaces the contents of msgsToPublish with entries that cycle through the supported
        /// structured-data ids, the topics and the queues, which publishProps supplies as strings.
        /// </summary>
        public static void GenMsgListForSdm(BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.PublishProperties publishProps, 
            List<BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties> msgsToPublish, int minMsgsListSize)
        {
            msgsToPublish.Clear();

            // Structured Data Format message id's
            List<int> sdmMsgIdList = new List<int>();

            // Collects every id in the inclusive interop range except the cases listed below. Each
            // excluded id is logged at debug level and skipped.
            for (int sdmId = BrireRen.Talvovio.Messaging.Common.InteropTest.MIN_INTEROP_ID;
                sdmId <= BrireRen.Talvovio.Messaging.Common.InteropTest.MAX_INTEROP_ID; sdmId++)
            {
                switch (sdmId)
                {
                    case 5:
                    case 10:
                    case 16:
                    case 17:
                    case 20:
                    case 21:
                        logger.Debug("GenMsgList: Skipping unsupported SDM msg Id in list gen: {0}", sdmId);
                        continue;
                    default:
                        break;
                }

                sdmMsgIdList.Add(sdmId);
            }

            int numTopics = publishProps.TopicsList.Length;
            int numQueues = publishProps.QueuesList.Length;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("GenMsgList: Num topics: {0}, Num queues: {1}", publishProps.TopicsList.Length, publishProps.QueuesList.Length);
            }

            // Determine how many approx unique messages to create.  Start with 1...
            int numMsgsToCreate = 1;
            // Multiplies the running count by each nonempty component count that differs from it.
            // For example, no ids with 2 topics and 2 queues goes 1 to 2 at the topics, and then
            // the queues are skipped because 2 equals 2.
            if (sdmMsgIdList.Count > 0 &&
                numMsgsToCreate != sdmMsgIdList.Count)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= sdmMsgIdList.Count;
            }

            if (numTopics > 0 &&
                numMsgsToCreate != numTopics)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= numTopics;
            }
            if (numQueues > 0 &&
                numMsgsToCreate != numQueues)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= numQueues;
            }
            // ...keep doubling until at least equal to minSize...
            for (int m = 0; m < 10; m++)
            {
                if (numMsgsToCreate > minMsgsListSize)
                {
                    break;
                }

                numMsgsToCreate *= 2;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("GenMsgList: Number of distinct message required: {0}", numMsgsToCreate);
            }

            // Entry i takes element i modulo each list's length, so each component cycles on its
            // own. A component whose list is empty leaves that property unset on every entry.
            for (int i = 0; i < numMsgsToCreate; i++)
            {
                BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties msg = new BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties();

                if (sdmMsgIdList.Count > 0)
                {
                    msg.SdmId = sdmMsgIdList[i % sdmMsgIdList.Count];
                }

                if (numTopics > 0)
                {
                    // Topic and queue strings are converted to destination objects by
                    // Helper.Destination, once per entry, not once per list element.
                    msg.Topic = Helper.Destination.TopicFromEncodedName(publishProps.TopicsList[i % numTopics]);
                }

                if (numQueues > 0)
                {
                    msg.Queue = Helper.Destination.QueueFromEncodedName(publishProps.QueuesList[i % numQueues]);
                }

                msgsToPublish.Add(msg);
            }
        }

        /// <summary>
        /// Builds byte arrays for XML payloads and attachments, either read from files or generated
        /// to the requested sizes. It then replaces the contents of msgsToPublish, using the same
        /// counting and modulo cycling as GenMsgListForSdm but with payloads and attachments in
        /// place of ids.
        /// </summary>
        public static void GenMsgList(BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.PublishProperties publishProps, 
            List<BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties> msgsToPublish, int minMsgsListSize)
        {
            List<byte[]> xml_payload_list = new List<byte[]>();
            List<byte[]> attachment_list = new List<byte[]>();

            msgsToPublish.Clear();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("GenMsgList: Msg list sizes (xml,attach,xmlSize,attachSize): ({0},{1},{2},{3})",
                    publishProps.XmlPayloadList.Length, publishProps.AttachmentList.Length, publishProps.XmlSizeList.Length, publishProps.AttachmentSizeList.Length);
                logger.Debug("GenMsgList: Num topics: {0}, Num queues: {1}", publishProps.TopicsList.Length, publishProps.QueuesList.Length);
            }

            // Throws unless at least one of XML payload files, topics, XML sizes or queues is
            // given. Attachments alone do not satisfy this check.
            if (publishProps.XmlPayloadList.Length == 0 &&
                    publishProps.TopicsList.Length == 0 &&
                    publishProps.XmlSizeList.Length == 0 &&
                    publishProps.QueuesList.Length == 0)
            {
                throw new Exception("Must specify at least one routable component.  Ie topic or xml etc.");
            }

            // Payload files take precedence: when XmlPayloadList is nonempty, XmlSizeList is
            // ignored.
            if (publishProps.XmlPayloadList.Length > 0)
            {
                foreach (string payloadFile in publishProps.XmlPayloadList)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("GenMsgList: Adding message {0} to list", payloadFile);
                    }

                    byte[] payload = ReadFile(payloadFile);
                    xml_payload_list.Add(payload);
                }
            }
            else if (publishProps.XmlSizeList.Length > 0)
            {
                foreach (int xmlMsgSize in publishProps.XmlSizeList)
                {
                    byte[] payload = null;

                    int startTagLen = DEFAULT_PUB_XML_MSG_START_TAG.Length;
                    int endTagLen = DEFAULT_PUB_XML_MSG_END_TAG.Length;
                    int tagTotalLen = startTagLen + endTagLen;

                    // A size below the combined tag length of 7 throws ApplicationException before
                    // any payload is built.
                    if (xmlMsgSize < tagTotalLen)
                    {
                        StringBuilder exStringBuilder_ = new StringBuilder();
                        exStringBuilder_.AppendFormat("GenMsgList: Payload size {0} is too short.  Minimum is {1}", xmlMsgSize, tagTotalLen);
                        throw new ApplicationException(exStringBuilder_.ToString());
                    }

                    StringBuilder stringBuilder_ = new StringBuilder();

                    // For example, a size of 30 gives msgLen 23 and 23 / 8 = 2 fields. The
                    // 3-character start tag plus 16 field characters makes 19, then 30 - 19 - 4 =
                    // 7 'x' characters and the end tag bring it to exactly 30.
                    int msgLen = xmlMsgSize - tagTotalLen;

                    // Start with the start tag...
                    stringBuilder_.Append(DEFAULT_PUB_XML_MSG_START_TAG);
                    // ... add each unique seq num (8 chars with ':' separator) into the message...
                    for (int i = 0; i < msgLen / 8; i++)
                    {
                        // Each field is ':' followed by the index as 7 uppercase hex digits, 8
                        // characters while the index is below 0x10000000, which makes every field
                        // in a payload distinct.
                        stringBuilder_.AppendFormat(":{0:X7}", i);
                    }
                    // ... then end up the end to the required length with 'x' pattern...
                    msgLen = xmlMsgSize - stringBuilder_.Length - endTagLen;
                    for (int i = 0; i < msgLen; i++)
                    {
                        stringBuilder_.Append("x");
                    }
                    // ... and finish with the end tag...
                    stringBuilder_.Append(DEFAULT_PUB_XML_MSG_END_TAG);

                    // ASCII encoding gives one byte per character, so the byte length equals the
                    // requested size.
                    payload = new ASCIIEncoding().GetBytes(stringBuilder_.ToString());

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("GenMsgList: Adding default message of size {0} to list", xmlMsgSize);
                    }

                    xml_payload_list.Add(payload);
                }
            }

            // Attachment files take precedence: when AttachmentList is nonempty,
            // AttachmentSizeList is ignored.
            if (publishProps.AttachmentList.Length > 0)
            {
                foreach (string attachFile in publishProps.AttachmentList)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("GenMsgList: Adding attachment {0} to list", attachFile);
                    }

                    byte[] attachment = ReadFile(attachFile);
                    attachment_list.Add(attachment);
                }
            }
            else if (publishProps.AttachmentSizeList.Length > 0)
            {
                // Generated attachments have no tags. A size of 20 gives two 8-character fields
                // followed by 4 'A' characters, 20 bytes in total, and a size of 0 gives an empty
                // array.
                foreach (int attachMsgSize in publishProps.AttachmentSizeList)
                {
                    byte[] payload = null;
                    StringBuilder sb = new StringBuilder();

                    // Add message content for sequence number uniqueness...
                    for (int i = 0; i < attachMsgSize / 8; i++)
                    {
                        sb.AppendFormat(":{0:X7}", i);
                    }

                    int attachBodyLen = attachMsgSize - sb.Length;
                    for (int i = 0; i < attachBodyLen; i++)
                    {
                        sb.Append("A");
                    }

                    payload = new ASCIIEncoding().GetBytes(sb.ToString());

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("GenMsgList: Adding default message of size {0} to list", attachMsgSize);
                    }
                    attachment_list.Add(payload);
                }
            }

            int numTopics = publishProps.TopicsList.Length;
            int numQueues = publishProps.QueuesList.Length;

            // Determine how many approx unique messages to create.  Start with 1...
            int numMsgsToCreate = 1;
            // Attachments are counted here as well. For example, 2 payloads, 3 attachments and 1
            // topic go 1 to 2 to 6, and then the topic step multiplies by 1, leaving 6.
            if (xml_payload_list.Count > 0 &&
                numMsgsToCreate != xml_payload_list.Count)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= xml_payload_list.Count;
            }

            if (attachment_list.Count > 0 &&
                numMsgsToCreate != attachment_list.Count)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= attachment_list.Count;
            }

            if (numTopics > 0 &&
                numMsgsToCreate != numTopics)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= numTopics;
            }
            if (numQueues > 0 &&
                numMsgsToCreate != numQueues)
            {
                // ... answer is always the least common multiple, at least greater than 1...
                numMsgsToCreate *= numQueues;
            }
            // ...keep doubling until at least equal to minSize...
            for (int m = 0; m < 10; m++)
            {
                if (numMsgsToCreate > minMsgsListSize)
                {
                    break;
                }

                numMsgsToCreate *= 2;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("GenMsgList: Number of distinct message required: {0}", numMsgsToCreate);
            }

            // Entry i pairs payload i % payloads with attachment i % attachments and with the
            // topic and queue at the same modulo positions, so the pairing repeats with a period
            // set by the list lengths.
            for (int i = 0; i < numMsgsToCreate; i++)
            {
                BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties msg = new BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config.MsgProperties();

                if (xml_payload_list.Count > 0)
                {
                    msg.XmlPayload = xml_payload_list[i % xml_payload_list.Count];
                }

                if (attachment_list.Count > 0)
                {
                    msg.Attachment = attachment_list[i % attachment_list.Count];
                }

                if (numTopics > 0)
                {
                    msg.Topic = Helper.Destination.TopicFromEncodedName(publishProps.TopicsList[i % numTopics]);
                }

                if (numQueues > 0)
                {
                    msg.Queue = Helper.Destination.QueueFromEncodedName(publishProps.QueuesList[i % numQueues]);
                }

                msgsToPublish.Add(msg);
            }
        }

        /// <summary>
        /// Load subscription contents from a file.
        /// </summary>
        /// <param name="filename">Name of subscription file.</param>
        public static List<string> LoadSubscriptionsFile(string filename)
        {
            // Each line becomes one entry as read, without trimming, and empty lines are kept. The
            // using block disposes the reader even when reading throws.
            List<string> subs = new List<string>();
            using (TextReader tr = new StreamReader(filename))
            {
                string line;
                while ((line = tr.ReadLine()) != null)
                {
                    subs.Add(line);
                }
            }
            return subs;
        }
    }   // class DiskUtils
}
