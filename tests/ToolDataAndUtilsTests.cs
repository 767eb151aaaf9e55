/*
 * Checks the parts of the tool that need no broker: the binary ToolData block, the payload
 * generators in DiskUtils and the list helpers in CommonUtils. ToolData is encoded into a byte
 * array and decoded back, and then fed a bad header, short data and a too-small target buffer. The
 * generator checks pin exact payload text, message counts and which topic or queue each message
 * gets, so a change to the generated layout shows up here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// The rules the jobs rest on in ToolData, DiskUtils and CommonUtils.
    /// </summary>
    public class ToolDataAndUtilsTests
    {
        /// <summary>
        /// Every field but StreamId differs from its default, including a negative CRC and an id
        /// above 32 bits, so a field dropped or cut short by the encoding fails the round trip;
        /// StreamId stays 0 to show a zero value survives too.
        /// </summary>
        private static ToolData NewFullToolData()
        {
            ToolData toolData = new ToolData();
            toolData.CrcXmlPayload = 11;
            toolData.StreamId = 0;
            toolData.CrcBinAttach = -22;
            toolData.MsgId = 1L << 40;
            toolData.Latency = 123456789L;
            toolData.Republished = true;
            return toolData;
        }

        [Fact]
        public void ToolDataRoundTripsEveryField()
        {
            ToolData sent = NewFullToolData();
            // Five spare bytes show that Encode accepts a longer buffer and that Decode stops at
            // the encoded length, which DecodedSize reports.
            byte[] buffer = new byte[sent.EncodedSize + 5];
            sent.Encode(buffer);

            ToolData received = new ToolData();
            received.Decode(buffer);

            // With every field set the encoding takes 36 bytes.
            Assert.Equal(36, sent.EncodedSize);
            Assert.Equal(sent.EncodedSize, received.DecodedSize);
            Assert.Equal(11, received.CrcXmlPayload);
            Assert.Equal(0, received.StreamId);
            Assert.Equal(-22, received.CrcBinAttach);
            Assert.Equal(1L << 40, received.MsgId);
            Assert.Equal(123456789L, received.Latency);
            Assert.True(received.Republished);
        }

        [Fact]
        public void ToolDataRejectsBadHeaderTruncationAndSmallBuffer()
        {
            ToolData sent = NewFullToolData();
            byte[] buffer = new byte[sent.EncodedSize];
            sent.Encode(buffer);

            // A wrong magic number leaves the object cleared, without an exception.
            byte[] badHeader = (byte[])buffer.Clone();
            // Flipping every bit of the first byte breaks the magic number.
            badHeader[0] ^= 0xff;
            ToolData received = new ToolData();
            received.Decode(badHeader);
            Assert.False(received.HasData());
            Assert.Equal(0, received.DecodedSize);

            // Flags that promise more than the data holds.
            byte[] truncated = new byte[buffer.Length - 4];
            Array.Copy(buffer, truncated, truncated.Length);
            // The object, already empty after the bad header, stays empty after this failed
            // decode.
            Assert.Throws<IndexOutOfRangeException>(delegate { received.Decode(truncated); });
            Assert.False(received.HasData());

            // A target one byte shorter than EncodedSize makes Encode throw OverflowException.
            Assert.Throws<OverflowException>(delegate { sent.Encode(new byte[sent.EncodedSize - 1]); });
        }

        [Fact]
        public void GenMsgListBuildsTaggedPayloadsOfTheRequestedSizes()
        {
            PublishProperties publishProps = new PublishProperties();
            publishProps.XmlSizeList = new int[] { 30, 100 };
            publishProps.AttachmentSizeList = new int[] { 20 };
            publishProps.TopicsList = new string[] { "gen/a", "gen/b", "gen/c" };
            List<MsgProperties> msgs = new List<MsgProperties>();

            // The third argument is the minimum number of messages to generate.
            DiskUtils.GenMsgList(publishProps, msgs, 10);

            // 2 payloads times 3 topics is 6, doubled once to pass the minimum of 10.
            Assert.Equal(12, msgs.Count);
            // The payload size includes the tags, so the x filler shrinks to make exactly 30
            // bytes; the attachment fills its 20 bytes with A in the same way.
            Assert.Equal("<x>:0000000:0000001xxxxxxx</x>", Encoding.ASCII.GetString(msgs[0].XmlPayload));
            // Message 1 gets the second XML size, and message 5 the third topic.
            Assert.Equal(100, msgs[1].XmlPayload.Length);
            Assert.Equal(":0000000:0000001AAAA", Encoding.ASCII.GetString(msgs[0].Attachment));
            Assert.Equal("gen/a", msgs[0].Topic.Name);
            Assert.Equal("gen/c", msgs[5].Topic.Name);
            // With topics only, no queue is set on the messages.
            Assert.Null(msgs[0].Queue);
        }

        [Fact]
        public void GenMsgListRefusesTooShortPayloadsAndUnroutableLists()
        {
            PublishProperties tooShort = new PublishProperties();
            tooShort.XmlSizeList = new int[] { 6 };
            // A size of 6 is too short for the generated text, and GenMsgList throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(delegate { DiskUtils.GenMsgList(tooShort, new List<MsgProperties>(), 0); });

            PublishProperties attachmentOnly = new PublishProperties();
            attachmentOnly.AttachmentSizeList = new int[] { 20 };
            // With neither topics nor queues nothing can be routed; Assert.Throws matches the
            // exact type, so this must be the base Exception and not a subclass.
            Exception e = Assert.Throws<Exception>(delegate { DiskUtils.GenMsgList(attachmentOnly, new List<MsgProperties>(), 0); });
            Assert.Contains("routable", e.Message);
        }

        [Fact]
        public void GenMsgListForSdmCyclesTheSupportedIdsOnly()
        {
            PublishProperties publishProps = new PublishProperties();
            publishProps.QueuesList = new string[] { "sdm/q" };
            List<MsgProperties> msgs = new List<MsgProperties>();

            DiskUtils.GenMsgListForSdm(publishProps, msgs, 0);

            List<int> ids = new List<int>();
            foreach (MsgProperties msg in msgs)
            {
                ids.Add(msg.SdmId);
                Assert.Equal("sdm/q", msg.Queue.Name);
            }
            // Some ids between 1 and 24 are skipped; each listed id appears once, in rising order,
            // each message on the one queue.
            Assert.Equal(new List<int> { 1, 2, 3, 4, 6, 7, 8, 9, 11, 12, 13, 14, 15, 18, 19, 22, 23, 24 }, ids);
        }

        [Fact]
        public void SplitListIntoBucketsDealsRoundRobin()
        {
            // Items are dealt one at a time to buckets 0, 1, 2 and back to 0, so seven items over
            // three buckets give sizes 3, 2 and 2.
            List<List<int>> buckets = CommonUtils.SplitListIntoBuckets(new List<int> { 1, 2, 3, 4, 5, 6, 7 }, 3);

            Assert.Equal(new List<int> { 1, 4, 7 }, buckets[0]);
            Assert.Equal(new List<int> { 2, 5 }, buckets[1]);
            Assert.Equal(new List<int> { 3, 6 }, buckets[2]);
            // A negative bucket count gives null instead of throwing.
            Assert.Null(CommonUtils.SplitListIntoBuckets(new List<int> { 1 }, -1));
        }

        [Fact]
        public void ExtraPropsListReadsKeysAtEvenPositions()
        {
            string[] epl = new string[] { "a", "1", "b", "2" };

            Assert.Equal("2", CommonUtils.EplGetValue(epl, "b"));
            // "1" sits at an odd position, where values are, so it is not matched as a key and the
            // lookup returns an empty string.
            Assert.Equal("", CommonUtils.EplGetValue(epl, "1"));
            Assert.True(CommonUtils.EplKeyIsPresent(epl, "a"));
            Assert.False(CommonUtils.EplKeyIsPresent(epl, "c"));
        }
    }
}
