/*
 * Runs the connection, direct messaging, stats, naming, capability, request/reply and error jobs
 * of PerfClientCollection against the in-process router, each test building its own connected
 * collection and disposing it. Topic, queue and client name prefixes come from
 * TestSupport.UniqueName, so tests sharing the router do not see each other's traffic or names.
 * Receive counts are read only after SettledRecv or TestSupport.WaitForRecv has let delivery
 * finish on the dispatch thread. An immediate read could see a count that is still rising.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// The connection, direct messaging, stats, naming, capability, request/reply and error
    /// response jobs of PerfClientCollection, and the subscription syntax, client index and
    /// start/stop rules they rest on, against the in-process router.
    /// </summary>
    public class DirectJobTests
    {
        /// <summary>
        /// Passing this as a client index makes a job act on every client, or makes a stat read
        /// return the total over all clients.
        /// </summary>
        private static readonly int ALL = PerfClientCollection.ALL_CLIENTS_INDEX;
        /// <summary>
        /// SDK stat indexes put the transmit stats after TX_STAT_OFFSET, so a transmit stat needs
        /// the offset added while a receive stat such as RX_DATA_MSGS is used as it stands.
        /// </summary>
        private static readonly int TX_DATA_MSGS = CscsmpClient.TX_STAT_OFFSET + (int)Stats_Tx.TOTAL_DATA_MSGS;
        private static readonly int RX_DATA_MSGS = (int)Stats_Rx.TOTAL_DATA_MSGS;

        /// <summary>
        /// A connected collection of numClients clients, named prefix + id when prefix is given.
        /// </summary>
        private static PerfClientCollection Connected(int numClients, string prefix)
        {
            // With an empty prefix, as most tests pass, the names come from NewClientProps; only
            // SetClientName and the stats test read names back.
            ClientProperties clientProps = TestSupport.NewClientProps(numClients);
            clientProps.ClientNamePrefix = prefix;
            PerfClientCollection clients = new PerfClientCollection(clientProps, new StatsProperties());
            clients.Connect();
            return clients;
        }

        private static void Subscribe(PerfClientCollection clients, DataTypes.SubscriptionType type, int clientIndex, params string[] subscriptions)
        {
            // Always an add (true) with an empty client name, so the subscription is for the
            // client at clientIndex itself and not on behalf of another client.
            clients.SubscriptionUpdate(new List<string>(subscriptions), true, "", type, clientIndex);
        }

        /// <summary>
        /// Publishes one direct message of 100 bytes of XML (none when xml is false) to the topic.
        /// </summary>
        private static void PublishOne(PerfClientCollection clients, string topic, int clientIndex, bool xml)
        {
            // One message, direct mode, to the single topic and to no queue.
            PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 1);
            if (!xml)
            {
                // With no XML the 20-byte attachment keeps a payload in the message, so an XPE
                // subscriber has a message to reject rather than an empty one.
                publishProps.XmlSizeList = new int[0];
                publishProps.AttachmentSizeList = new int[] { 20 };
            }
            clients.PublishMsg(publishProps, new StatsProperties(), clientIndex);
        }

        /// <summary>
        /// The client's receive count once every message the router handed to its session has
        /// gone through its handler on the dispatch thread (the session counts a message when it
        /// is handed over, the client when its handler has run).
        /// </summary>
        private static long SettledRecv(PerfClientCollection clients, int clientIndex)
        {
            // The WaitUntil result is ignored on purpose: on a timeout the count is still
            // returned, and the caller's Assert.Equal then reports the real number.
            TestSupport.WaitUntil(delegate
            {
                // The two counts agree once every message the session took has also passed through
                // the client's handler. Until then the SDK count is ahead.
                return clients.GetSdkStat(RX_DATA_MSGS, clientIndex) == TestSupport.RxStat(clients, clientIndex, PerfStats.StatType.NumMsgsRecv);
            }, 5000);
            return TestSupport.RxStat(clients, clientIndex, PerfStats.StatType.NumMsgsRecv);
        }

        [Fact]
        public void ConnectReportsStateAndDisconnectAndDisposeReleaseTheClients()
        {
            string prefix = TestSupport.UniqueName("direct-conn") + "/";
            // Built without Connect so the state before connecting can be checked.
            PerfClientCollection clients = new PerfClientCollection(TestSupport.NewClientProps(2), new StatsProperties());
            try
            {
                Assert.False(clients.IsConnected());
                clients.Connect();
                Assert.True(clients.IsConnected());
                // The up event reaches the clients on the dispatch thread.
                Assert.True(TestSupport.WaitUntil(delegate { return clients.GetChannelState() == "connected"; }, 2000));

                // Disconnect gives the new state at once, unlike Connect, whose "connected" state
                // needs the dispatch thread.
                clients.Disconnect();
                Assert.False(clients.IsConnected());
                Assert.Equal("disconnected", clients.GetChannelState());
            }
            finally
            {
                // Dispose runs even when an assertion fails, so the client names are not left
                // held.
                clients.Dispose();
            }

            // Dispose of a connected collection frees its client names for new clients.
            Connected(1, prefix).Dispose();
            // Reuses the same prefix, so this client asks for the name prefix + "1" that the
            // disposed collection held. Connecting shows that the name was given back.
            using (PerfClientCollection again = Connected(1, prefix))
            {
                Assert.True(again.IsConnected());
            }
        }

        [Fact]
        public void TopicSubscriptionsReceiveMatchingMessagesOnceAlsoOnBehalfOfAnotherClient()
        {
            string prefix = TestSupport.UniqueName("direct-wild");
            string behalfTopic = TestSupport.UniqueName("direct-behalf");
            using (PerfClientCollection clients = Connected(2, ""))
            {
                // Both wildcards match prefix/b/c. Client 0 still counts one message, not two. The
                // first topic published below matches neither.
                Subscribe(clients, DataTypes.SubscriptionType.Topic, 0, prefix + "/*/c", prefix + "/>");
                string otherClient = clients.GetClientName(1)[0];
                // Client 0 adds this subscription for client 1 by name, so messages on behalfTopic
                // go to client 1, even though client 1 never subscribed itself.
                clients.SubscriptionUpdate(new List<string> { behalfTopic }, true, otherClient, DataTypes.SubscriptionType.Topic, 0);

                PublishOne(clients, TestSupport.UniqueName("direct-other") + "/b/c", 1, true);
                PublishOne(clients, prefix + "/b/c", 1, true);
                // Client 0 publishes here with no subscription of its own on behalfTopic, so only
                // client 1 gets it: expected counts are 1 for client 0 (prefix/b/c) and 1 for
                // client 1.
                PublishOne(clients, behalfTopic, 0, true);

                // Two matching subscriptions still give one message.
                Assert.Equal(1, SettledRecv(clients, 0));
                Assert.Equal(1, SettledRecv(clients, 1));
            }
        }

        [Fact]
        public void DemuxSubscriptionsAreCountedPerDemuxId()
        {
            string topic1 = TestSupport.UniqueName("direct-demux");
            string topic2 = TestSupport.UniqueName("direct-demux");
            using (PerfClientCollection clients = Connected(1, ""))
            {
                // The text before <DEMUX_ID/> is the id that messages matching the topic after it
                // are counted under. Here the ids are d1 for topic1 and d2 for topic2.
                Subscribe(clients, DataTypes.SubscriptionType.Topic, ALL, "d1<DEMUX_ID/>" + topic1, "d2<DEMUX_ID/>" + topic2);
                for (int i = 0; i < 3; i++)
                {
                    PublishOne(clients, topic1, 0, true);
                }
                PublishOne(clients, topic2, 0, true);

                // Three messages on topic1 plus one on topic2 give four in all. The demux lines
                // below split them 3 and 1.
                Assert.Equal(4, TestSupport.WaitForRecv(clients, 0, 4));
                string stats = clients.GetRxStats(0).ToString();
                Assert.Contains("Demux id 'd1': 3 msgs", stats);
                Assert.Contains("Demux id 'd2': 1 msgs", stats);
            }
        }

        [Fact]
        public void XpeSubscriptionReceivesOnlyMatchingXml()
        {
            string topic = TestSupport.UniqueName("direct-xpe");
            using (PerfClientCollection clients = Connected(2, ""))
            {
                // Client 0's expression "/x" names the payload's root element. Client 1's "/y"
                // matches nothing the test sends.
                Subscribe(clients, DataTypes.SubscriptionType.Xpe, 0, "/x");
                Subscribe(clients, DataTypes.SubscriptionType.Xpe, 1, "/y");

                // The generated payload is "<x>...</x>"; the second message has no XML.
                PublishOne(clients, topic, 0, true);
                PublishOne(clients, topic, 0, false);

                // Client 0 gets only the XML message. The attachment-only one matches neither
                // expression.
                Assert.Equal(1, SettledRecv(clients, 0));
                Assert.Equal(0, SettledRecv(clients, 1));
            }
        }

        [Fact]
        public void PublishMsgSendsFromOneClientOrFromEveryClient()
        {
            string topic = TestSupport.UniqueName("direct-pubmsg");
            using (PerfClientCollection clients = Connected(2, ""))
            {
                // Both clients subscribe, so every message sent reaches each of them once.
                Subscribe(clients, DataTypes.SubscriptionType.Topic, ALL, topic);

                // Sent from client 1 only, so only client 1's transmit count moves, while both
                // clients receive it.
                PublishOne(clients, topic, 1, true);
                Assert.Equal(1, SettledRecv(clients, 0));
                Assert.Equal(1, SettledRecv(clients, 1));
                Assert.Equal(0, clients.GetSdkStat(TX_DATA_MSGS, 0));
                Assert.Equal(1, clients.GetSdkStat(TX_DATA_MSGS, 1));

                // ALL makes each client send one message. Each client receives both: 1 + 2 = 3.
                // Transmit counts become 0 + 1 = 1 and 1 + 1 = 2.
                PublishOne(clients, topic, ALL, true);
                Assert.Equal(3, SettledRecv(clients, 0));
                Assert.Equal(3, SettledRecv(clients, 1));
                Assert.Equal(1, clients.GetSdkStat(TX_DATA_MSGS, 0));
                Assert.Equal(2, clients.GetSdkStat(TX_DATA_MSGS, 1));
            }
        }

        [Fact]
        public void StatsArePerClientAndAggregateAndResetToZero()
        {
            string prefix = TestSupport.UniqueName("direct-stats") + "/";
            string topic = TestSupport.UniqueName("direct-stats");
            ClientProperties clientProps = TestSupport.NewClientProps(2);
            clientProps.ClientNamePrefix = prefix;
            // Two smooth publishers a client, each far behind its schedule, so each counts times behind.
            clientProps.NumPubsPerClient = 2;
            clientProps.SmoothPubCalcLat = true;
            // TestSupport.Connected takes the prepared properties here, because the prefix alone
            // is not enough for this test.
            using (PerfClientCollection clients = TestSupport.Connected(clientProps, new StatsProperties()))
            {
                Subscribe(clients, DataTypes.SubscriptionType.Topic, ALL, topic);
                // 40 messages across both clients. The counts below expect 20 sent by each, and 40
                // received by each, since both clients subscribe.
                PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 40);
                publishProps.MsgRate = 1e6;
                TestSupport.PublishAll(clients, publishProps, new StatsProperties());

                Assert.Equal(40, TestSupport.WaitForRecv(clients, 0, 40));
                Assert.Equal(40, TestSupport.WaitForRecv(clients, 1, 40));
                // The ALL read is the sum over clients: 40 + 40 = 80.
                Assert.Equal(80, TestSupport.RxStat(clients, ALL, PerfStats.StatType.NumMsgsRecv));
                Assert.Equal(20, clients.GetSdkStat(TX_DATA_MSGS, 0));
                // Without a client index the SDK stat is the total: 20 + 20 = 40.
                Assert.Equal(40, clients.GetSdkStat(TX_DATA_MSGS));
                Assert.Equal(40, clients.GetSdkStat(RX_DATA_MSGS, 1));

                // Each client's transmit stats come from its own two publishers.
                PerfStats.StatType behind = PerfStats.StatType.PsmNumTimesBehind;
                long behind0 = clients.GetTxStats(0).GetStat(behind);
                long behind1 = clients.GetTxStats(1).GetStat(behind);
                Assert.True(behind0 > 0 && behind1 > 0);
                // The aggregate transmit stats are the sum of the per-client ones.
                Assert.Equal(clients.GetTxStats().GetStat(behind), behind0 + behind1);

                string text = clients.ToString();
                Assert.Contains("Client Name: " + prefix + "1", text);
                Assert.Contains("Client Name: " + prefix + "2", text);

                // Only client 1 is reset. The aggregate then equals client 0's value alone, and
                // client 0 keeps its 40 received.
                clients.ResetStats(1);
                Assert.Equal(0, clients.GetTxStats(1).GetStat(behind));
                Assert.Equal(behind0, clients.GetTxStats().GetStat(behind));
                Assert.Equal(0, TestSupport.RxStat(clients, 1, PerfStats.StatType.NumMsgsRecv));
                Assert.Equal(40, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumMsgsRecv));

                // With no index every client is reset, so aggregate receive, transmit and SDK
                // counts all read zero.
                clients.ResetStats();
                Assert.Equal(0, TestSupport.RxStat(clients, ALL, PerfStats.StatType.NumMsgsRecv));
                Assert.Equal(0, clients.GetTxStats().GetStat(behind));
                Assert.Equal(0, clients.GetSdkStat(TX_DATA_MSGS));
                Assert.Equal(0, clients.GetSdkStat(RX_DATA_MSGS));
            }
        }

        [Fact]
        public void SetClientNameRenamesButRefusesANameInUse()
        {
            string prefix = TestSupport.UniqueName("direct-name") + "/";
            using (PerfClientCollection clients = Connected(2, prefix))
            {
                // Ids start at 1, so client index 0 is named prefix + "1".
                Assert.Equal(new List<string> { prefix + "1", prefix + "2" }, clients.GetClientName(ALL));

                clients.SetClientName(prefix + "renamed", 0);
                Assert.Equal(prefix + "renamed", clients.GetClientName(0)[0]);

                // The name asked for is held by client 1. The call throws, and the list read after
                // it shows that neither name changed.
                Assert.ThrowsAny<Exception>(delegate { clients.SetClientName(prefix + "2", 0); });
                Assert.Equal(new List<string> { prefix + "renamed", prefix + "2" }, clients.GetClientName(ALL));
            }
        }

        [Fact]
        public void UpdateAuthOnReconnectRecordsNoError()
        {
            using (PerfClientCollection clients = Connected(2, ""))
            {
                // ALL updates both clients; the second call updates client 1 again. Neither call
                // should leave an error response or drop the connection.
                clients.UpdateAuthOnReconnect(ALL, "access-token-1", "id-token-1");
                clients.UpdateAuthOnReconnect(1, "access-token-2", "id-token-2");

                Assert.Null(clients.GetLastErrorResponse(0));
                Assert.Null(clients.GetLastErrorResponse(1));
                Assert.True(clients.IsConnected());
            }
        }

        [Fact]
        public void RtrCapabilitiesHoldFlagsAndValues()
        {
            using (PerfClientCollection clients = Connected(1, ""))
            {
                Dictionary<string, string> caps = clients.GetRtrCapabilities();

                // The map is keyed by CapabilityType names. The test checks the total entry count
                // first, then looks some keys up.
                Assert.Equal(28, caps.Count);
                foreach (CapabilityType flag in new CapabilityType[] { CapabilityType.GuaranteedMessaging, CapabilityType.PubGuaranteedMessaging,
                    CapabilityType.Browser, CapabilityType.XpePublish, CapabilityType.TemporaryEndpoint, CapabilityType.ActiveFlowIndication })
                {
                    // Flag capabilities are given as "1" when the router has them.
                    Assert.Equal("1", caps[flag.ToString()]);
                }
                foreach (CapabilityType valued in new CapabilityType[] { CapabilityType.SubscriberLocalPriority, CapabilityType.SubscriberNetworkPriority,
                    CapabilityType.MaxCompression, CapabilityType.MinXmlCompressionSize, CapabilityType.MaxReconnectTimeInSec,
                    CapabilityType.MaxReconnectRetries, CapabilityType.MaxSubscriberWindowSize, CapabilityType.CreateQueueUsingRR })
                {
                    long value;
                    // Valued capabilities need only parse as integers. The message names the
                    // capability that failed.
                    Assert.True(Int64.TryParse(caps[valued.ToString()], out value), valued.ToString());
                }
                Assert.True(Int64.Parse(caps[CapabilityType.MaxSubscriberWindowSize.ToString()]) > 0);
            }
        }

        [Fact]
        public void RequestReplyReturnsTheAnswerOrFailsWithoutOne()
        {
            string topic = TestSupport.UniqueName("direct-request");
            // The answering side gets a context and session of its own, apart from the collection,
            // and the finally block disposes of them.
            IContext context = ContextFactory.Instance.CreateContext(new ContextProperties(), null);
            try
            {
                // The far side answers each request with "reply to " and the request text, and an
                // empty request with no attachment.
                ISession farSide = null;
                SessionProperties farProps = new SessionProperties();
                farProps.Host = TestSupport.HOST;
                farSide = context.CreateSession(farProps, delegate(object sender, MessageEventArgs args)
                {
                    IMessage reply = ContextFactory.Instance.CreateMessage();
                    // An empty request gets a reply with no attachment, which RequestReply returns
                    // as "".
                    if (args.Message.BinaryAttachment.Length != 0)
                    {
                        reply.BinaryAttachment = Encoding.ASCII.GetBytes("reply to " + Encoding.ASCII.GetString(args.Message.BinaryAttachment));
                    }
                    farSide.SendReply(args.Message, reply);
                    // The handler disposes of both the reply it built and the request it was
                    // handed.
                    reply.Dispose();
                    args.Message.Dispose();
                }, null);
                farSide.Connect();
                // WaitForConfirm makes the subscription active before any request is sent, so the
                // first request cannot go unanswered.
                farSide.Subscribe(null, ContextFactory.Instance.CreateTopic(topic), SubscribeFlag.WaitForConfirm, null);

                using (PerfClientCollection clients = Connected(2, ""))
                {
                    Assert.Equal("reply to ping", clients.RequestReply(topic, "ping", 0));
                    Assert.Equal("", clients.RequestReply(topic, "", 0));

                    // Unanswered, client 1 would wait its 10 s; disconnecting ends the wait the
                    // same way, with no reply.
                    Exception failure = null;
                    // The request blocks, so it runs on its own thread while this thread
                    // disconnects.
                    Thread requester = new Thread(delegate()
                    {
                        try
                        {
                            clients.RequestReply(TestSupport.UniqueName("direct-noanswer"), "ping", 1);
                        }
                        catch (Exception e)
                        {
                            // An exception thrown on this thread would not reach the test's
                            // assertions, so it is kept here and checked after Join.
                            failure = e;
                        }
                    });
                    requester.Start();
                    int requestsSent = CscsmpClient.TX_STAT_OFFSET + (int)Stats_Tx.REQUESTS_SENT;
                    // Waits until client 1 has really sent its request, so the disconnect lands
                    // while the request is waiting for its reply.
                    Assert.True(TestSupport.WaitUntil(delegate { return clients.GetSdkStat(requestsSent, 1) == 1; }, 2000));
                    clients.Disconnect();
                    Assert.True(requester.Join(2000));
                    OperationErrorException timeout = Assert.IsType<OperationErrorException>(failure);
                    // Ended by the disconnect, the wait fails with the same TIMEOUT subcode that
                    // an unanswered request gets.
                    Assert.Equal(SDKErrorSubcode.TIMEOUT, timeout.ErrorInfo.SubCode);
                }
            }
            finally
            {
                context.Dispose();
            }
        }

        [Fact]
        public void RefusedOperationLeavesErrorResponseUntilCleared()
        {
            using (PerfClientCollection clients = Connected(1, ""))
            {
                Assert.Null(clients.GetLastErrorResponse(0));

                List<string> topics = new List<string> { TestSupport.UniqueName("direct-err") };
                Assert.ThrowsAny<Exception>(delegate
                {
                    // Subscribing on behalf of a client name nobody holds fails, and the refusal
                    // is stored as the collection's last error response.
                    clients.SubscriptionUpdate(topics, true, TestSupport.UniqueName("direct-nobody"), DataTypes.SubscriptionType.Topic);
                });
                // Read with ALL, although only one client exists, and the subcode shows the cause.
                SDKErrorInfo error = clients.GetLastErrorResponse(ALL);
                Assert.NotNull(error);
                Assert.Equal(SDKErrorSubcode.UNKNOWN_CLIENT_NAME, error.SubCode);

                // Clearing with ALL also clears client 0's entry.
                clients.ClearLastErrorResponse(ALL);
                Assert.Null(clients.GetLastErrorResponse(0));
            }
        }

        [Fact]
        public void MalformedTopicAndXpeExpressionsAreRefusedAndSubscribeNothing()
        {
            string topic = TestSupport.UniqueName("direct-syntax");
            using (PerfClientCollection clients = Connected(1, ""))
            {
                // The first has a second DEMUX_ID marker after the topic. The second has TOPIC_END
                // followed by "DA=" with nothing after it.
                string[] badTopics = { "d1<DEMUX_ID/>" + topic + "<DEMUX_ID/>c", topic + "<TOPIC_END/>DA=" };
                // The first starts with CID_END and has nothing before it. The second has a part
                // after XPE_END with no "=".
                string[] badXpes = { "<CID_END/>/x", "/x<XPE_END/>nsWithoutEquals" };
                foreach (string bad in badTopics)
                {
                    // Each expression is refused with ArgumentException.
                    Assert.Throws<ArgumentException>(delegate { Subscribe(clients, DataTypes.SubscriptionType.Topic, ALL, bad); });
                }
                foreach (string bad in badXpes)
                {
                    Assert.Throws<ArgumentException>(delegate { Subscribe(clients, DataTypes.SubscriptionType.Xpe, ALL, bad); });
                }

                // An "<x>" XML message to the topic matches none of them had they been applied.
                PublishOne(clients, topic, 0, true);
                // SettledRecv waits for delivery to settle, so a late delivery cannot hide a
                // subscription left behind by one of the refused calls.
                Assert.Equal(0, SettledRecv(clients, 0));
            }
        }

        [Fact]
        public void ClientIndexOutOfRangeIsRefusedWithTheRange()
        {
            using (PerfClientCollection clients = Connected(2, ""))
            {
                // Four jobs of different kinds, each given index 2 with only two clients, so valid
                // indexes are 0 and 1.
                List<Action> calls = new List<Action>
                {
                    delegate { clients.RequestReply("t", "r", 2); },
                    delegate { clients.SetClientName("n", 2); },
                    delegate { clients.OpenTransactedSession(2, 0, 0, 0); },
                    delegate { clients.GetFlowStatus("q", DataTypes.EndpointType.DQE, 2); }
                };
                foreach (Action call in calls)
                {
                    ApplicationException refused = Assert.Throws<ApplicationException>(call);
                    Assert.Contains("out of range", refused.Message);
                    // The message gives the valid range and the index passed: 0-1 for two clients,
                    // index 2.
                    Assert.EndsWith("Range (0-1), Index used: 2", refused.Message);
                }
            }
        }

        [Fact]
        public void StartPublishingAgainNeedsStopFirst()
        {
            string topic = TestSupport.UniqueName("direct-restart");
            PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 10);
            using (PerfClientCollection clients = Connected(1, ""))
            {
                Subscribe(clients, DataTypes.SubscriptionType.Topic, ALL, topic);
                // StartPublishing starts a run of 10 messages from the one client.
                clients.StartPublishing(publishProps, new StatsProperties());
                Assert.Equal(10, TestSupport.WaitForRecv(clients, 0, 10));

                // The run has finished, but has not been stopped.
                Assert.Throws<ApplicationException>(delegate { clients.StartPublishing(publishProps, new StatsProperties()); });

                clients.StopPublishing();
                clients.StartPublishing(publishProps, new StatsProperties());
                // The second run adds 10 more: 10 + 10 = 20.
                Assert.Equal(20, TestSupport.WaitForRecv(clients, 0, 20));
                clients.StopPublishing();

                // With StopOnError off, a send that fails waits for a reconnect; a stop ends that
                // wait.
                publishProps.NumMsgsAcrossAllClients = 1000;
                publishProps.MsgRate = 100;
                clients.StartPublishing(publishProps, new StatsProperties());
                clients.Disconnect();
                // Gives the publisher time to reach a failed send and start waiting for a
                // reconnect before the stop.
                Thread.Sleep(200);
                clients.StopPublishing();
                Assert.False(clients.IsPublishing());
            }
        }
    }
}
