/*
 * Runs PerfClientCollection's publishing and guaranteed-messaging jobs against the in-process
 * router. The flow is to provision a queue or topic endpoint, bind it for a client, publish with
 * PublishMsg or TestSupport.PublishAll, then read client 0's receive stats. Binds go through small
 * helpers that fix most of QueueUpdate, TopicUpdate and TempEndpointUpdate's arguments, so a test
 * sets only the name, selector, add or remove, and the AFI or replay choice. A message that must
 * not arrive is checked with AssertRecvStays. That helper waits a fixed time, since nothing can be
 * waited for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// The publishing and guaranteed-messaging jobs of PerfClientCollection: publishing with
    /// checks, endpoint provisioning, queue, topic endpoint and temporary endpoint binds, topic
    /// mapping, active flow indication, acknowledged ids and replay.
    /// </summary>
    public class GuaranteedJobTests
    {
        /// <summary>
        /// An empty list passed where a job takes a second list of names and the test needs none.
        /// </summary>
        private static readonly List<string> NONE = new List<string>();

        /// <summary>
        /// Latency, order check and payload check on.
        /// </summary>
        private static StatsProperties NewCheckedStats()
        {
            StatsProperties stats = new StatsProperties();
            stats.WantLatency = true;
            stats.WantOrderCheck = true;
            stats.WantPayloadCheck = true;
            return stats;
        }

        private static void Provision(PerfClientCollection clients, string name, bool isTopic, bool isAdding)
        {
            // Only the name, topic-endpoint flag and add/remove come from the caller. All other
            // provisioning options are passed as -1, null or 0.
            clients.EndpointProvisioning(new List<string> { name }, isTopic, isAdding, null, -1, -1, null, -1, null, -1, 0);
        }

        private static void BindQueue(PerfClientCollection clients, string queue, string selector, bool isAdding, bool wantAfi, bool wantReplay, int clientIndex)
        {
            // Passes one queue with one selector. An empty selector is used for a bind that
            // filters nothing, and the client is chosen by clientIndex.
            clients.QueueUpdate(new List<string> { queue }, new List<string> { selector }, isAdding, false, wantAfi, "", -1, -1, wantReplay, "", "", clientIndex);
        }

        private static void BindTopicEndpoint(PerfClientCollection clients, string endpoint, string topic, bool isAdding, bool unsubscribe)
        {
            // Acts on every client, since no client index is passed. unsubscribe is passed on with
            // the unbind, which the topic endpoint test uses to drop the endpoint's subscription.
            clients.TopicUpdate(new List<string> { endpoint }, new List<string> { topic }, NONE, isAdding, unsubscribe, false, false, "", -1, -1, false, "", "");
        }

        private static List<string> BindTemp(PerfClientCollection clients, bool isTopic, int numEndpoints, string topic)
        {
            // Returns the names given to the new temporary queues or topic endpoints. A test keeps
            // these names to look up their flows afterwards.
            return clients.TempEndpointUpdate(isTopic, numEndpoints, new List<string> { topic }, NONE, -1, -1, null, -1, false, false, null, -1, "", -1, -1, false, "", "");
        }

        /// <summary>
        /// One guaranteed message through PublishMsg, to a topic or to a queue.
        /// </summary>
        private static void PublishOne(PerfClientCollection clients, string topic, string queue)
        {
            // A null topic or queue becomes an empty list, so one message goes only to the
            // destination given.
            PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Persistent,
                topic == null ? new string[0] : new string[] { topic }, queue == null ? new string[0] : new string[] { queue }, 1);
            clients.PublishMsg(publishProps, new StatsProperties(), 0);
        }

        /// <summary>
        /// Gives any message still on its way time to arrive, then checks client 0 has exactly
        /// expected.
        /// </summary>
        private static void AssertRecvStays(PerfClientCollection clients, long expected)
        {
            // Nothing signals that a message will not come, so a fixed pause stands in for the
            // wait.
            Thread.Sleep(200);
            Assert.Equal(expected, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumMsgsRecv));
        }

        private static void AssertReceivedAndChecked(PerfClientCollection clients, long count)
        {
            // WaitForRecv returns the count it reached, so a shortfall shows up as the real number
            // in the assertion.
            Assert.Equal(count, TestSupport.WaitForRecv(clients, 0, count));
            PerfStats rx = clients.GetRxStats(0);
            Assert.Equal(count, rx.GetStat(PerfStats.StatType.NumMsgsCrcOk));
            Assert.Equal(0, rx.GetStat(PerfStats.StatType.NumMsgsCrcFail));
            Assert.Equal(0, rx.GetStat(PerfStats.StatType.NumMsgsOrderErrors));
            Assert.Equal(0, rx.GetStat(PerfStats.StatType.NumMsgsDuplicate));
            // One latency sample per message shows every message carried what the latency
            // calculation needs.
            Assert.Contains(String.Format("Latency samples: {0}", count), rx.ToString());
        }

        private static PublishProperties NewCheckedPublishProps(MessageDeliveryMode mode, string[] topics, string[] queues, long numMsgs)
        {
            PublishProperties publishProps = TestSupport.NewPublishProps(mode, topics, queues, numMsgs);
            // Two XML and two attachment sizes, so the payload check covers messages of more than
            // one size.
            publishProps.XmlSizeList = new int[] { 100, 300 };
            publishProps.AttachmentSizeList = new int[] { 200, 500 };
            return publishProps;
        }

        [Fact]
        public void DirectPublishingIsThrottledCheckedAndCounted()
        {
            StatsProperties stats = NewCheckedStats();
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), stats))
            {
                string topic = TestSupport.UniqueName("pub/direct");
                // Subscribes client 0, since SubscriptionUpdate's client index is left out here.
                clients.SubscriptionUpdate(new List<string> { topic }, true, "", DataTypes.SubscriptionType.Topic);
                PublishProperties publishProps = NewCheckedPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 40);
                // 40 messages at 100/s take 0.4 s.
                publishProps.MsgRate = 100;

                clients.StartPublishing(publishProps, stats);
                Assert.True(clients.IsPublishing());
                // The run ends by itself after its 40 messages (about 0.4 s). StopPublishing is
                // still needed before the collection can start another run.
                Assert.True(TestSupport.WaitUntil(delegate { return !clients.IsPublishing(); }, 3000));
                clients.StopPublishing();
                Assert.False(clients.IsPublishing());

                AssertReceivedAndChecked(clients, 40);
                // SDK transmit stat at offset 2, compared with the 40 messages sent.
                Assert.Equal(40, clients.GetSdkStat(CscsmpClient.TX_STAT_OFFSET + 2));
                Assert.True(clients.GetTxThroughPut() > 0);
            }
        }

        [Fact]
        public void GuaranteedSmoothPublishingToABoundQueueIsCheckedAndCountsTimesBehind()
        {
            StatsProperties stats = NewCheckedStats();
            ClientProperties clientProps = TestSupport.NewClientProps(1);
            clientProps.SmoothPubCalcLat = true;
            using (PerfClientCollection clients = TestSupport.Connected(clientProps, stats))
            {
                string queue = TestSupport.UniqueName("pub/q");
                // Provisions the queue as a queue (isTopic false) and then binds client 0 to it,
                // so the persistent messages have a consumer.
                Provision(clients, queue, false, true);
                BindQueue(clients, queue, "", true, false, false, 0);
                PublishProperties publishProps = NewCheckedPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 50);
                // Far above what one thread sends, so it is behind its schedule on nearly every message.
                publishProps.MsgRate = 1e6;

                TestSupport.PublishAll(clients, publishProps, stats);

                AssertReceivedAndChecked(clients, 50);
                Assert.Equal(50, clients.GetSdkStat(CscsmpClient.TX_STAT_OFFSET + 2));
                // The aggregate transmit stats count how often the smooth publisher fell behind;
                // at 1e6 a second it must have.
                Assert.True(clients.GetTxStats().GetStat(PerfStats.StatType.PsmNumTimesBehind) > 0);
            }
        }

        [Fact]
        public void EndpointProvisioningCreatesAndDeletesQueuesAndTopicEndpoints()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("prov/q");
                string endpoint = TestSupport.UniqueName("prov/te");
                string topic = TestSupport.UniqueName("prov/t");
                // Provisions each endpoint twice. Adding one that already exists does not throw.
                for (int i = 0; i < 2; i++)
                {
                    Provision(clients, queue, false, true);
                    Provision(clients, endpoint, true, true);
                }
                // Bind and unbind both endpoints once while they exist, so the refusals below come
                // from the deletes and not from bad names.
                BindQueue(clients, queue, "", true, false, false, 0);
                BindQueue(clients, queue, "", false, false, false, 0);
                BindTopicEndpoint(clients, endpoint, topic, true, false);
                BindTopicEndpoint(clients, endpoint, topic, false, false);

                Provision(clients, queue, false, false);
                Provision(clients, endpoint, true, false);

                // With the queue and topic endpoint deleted, a new bind is refused with
                // OperationErrorException.
                Assert.Throws<OperationErrorException>(delegate { BindQueue(clients, queue, "", true, false, false, 0); });
                Assert.Throws<OperationErrorException>(delegate { BindTopicEndpoint(clients, endpoint, topic, true, false); });
            }
        }

        [Fact]
        public void QueueBindDeliversOnlyWhileStartedBoundAndSelected()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("bind/q");
                Provision(clients, queue, false, true);

                BindQueue(clients, queue, "", true, false, false, 0);
                PublishOne(clients, null, queue);
                Assert.Equal(1, TestSupport.WaitForRecv(clients, 0, 1));
                // Unbound, the next message stays on the queue, and the count stays at 1.
                BindQueue(clients, queue, "", false, false, false, 0);
                PublishOne(clients, null, queue);
                AssertRecvStays(clients, 1);

                // The message left on the queue has no JMSXGroupID, so the selector keeps it out too.
                BindQueue(clients, queue, "JMSXGroupID = 'a'", true, false, false, 0);
                // Stops delivery, so the 20 messages wait in the queue until StartData.
                clients.StopData();
                PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 20);
                // The expected 11 below rests on 10 of the 20 messages carrying key "a" as
                // JMSXGroupID.
                publishProps.PartitionKeyList = new string[] { "a", "b" };
                TestSupport.PublishAll(clients, publishProps, new StatsProperties());
                AssertRecvStays(clients, 1);

                clients.StartData();
                // The 10 keyed "a" pass the selector. The one left earlier does not: 1 + 10 = 11.
                Assert.Equal(11, TestSupport.WaitForRecv(clients, 0, 11));
                AssertRecvStays(clients, 11);
            }
        }

        [Fact]
        public void TopicEndpointReceivesItsTopicUntilUnsubscribed()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string endpoint = TestSupport.UniqueName("dte/te");
                string topic = TestSupport.UniqueName("dte/t");
                Provision(clients, endpoint, true, true);
                BindTopicEndpoint(clients, endpoint, topic, true, false);

                // PublishAll publishes the 20 persistent messages to the topic, and client 0
                // receives them through the bound topic endpoint.
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[] { topic }, new string[0], 20), new StatsProperties());
                Assert.Equal(20, TestSupport.WaitForRecv(clients, 0, 20));

                // Unsubscribed, the endpoint keeps nothing published on the topic while unbound.
                BindTopicEndpoint(clients, endpoint, topic, false, true);
                PublishOne(clients, topic, null);
                BindTopicEndpoint(clients, endpoint, topic, true, false);
                AssertRecvStays(clients, 20);
            }
        }

        [Fact]
        public void TempEndpointsReceiveTheirTopicsUntilReleased()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queueTopic = TestSupport.UniqueName("temp/tq");
                string endpointTopic = TestSupport.UniqueName("temp/te");
                // Two temporary queues and then one temporary topic endpoint. names[0] and
                // names[1] are queues and names[2] is the endpoint, and all three names differ.
                List<string> names = BindTemp(clients, false, 2, queueTopic);
                names.AddRange(BindTemp(clients, true, 1, endpointTopic));
                Assert.Equal(3, names.Count);
                Assert.Equal(3, new HashSet<string>(names).Count);

                // Each message on the queue topic goes into both temporary queues.
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[] { queueTopic, endpointTopic }, new string[0], 20), new StatsProperties());
                Assert.Equal(30, TestSupport.WaitForRecv(clients, 0, 30));

                clients.UnbindAllTempEndpoints();
                PublishOne(clients, queueTopic, null);
                PublishOne(clients, endpointTopic, null);
                AssertRecvStays(clients, 30);
                // After the unbind the collection keeps no flow under these names, so looking one
                // up throws KeyNotFoundException.
                Assert.Throws<KeyNotFoundException>(delegate { clients.GetFlowStatus(names[0], DataTypes.EndpointType.TQE, 0); });
                Assert.Throws<KeyNotFoundException>(delegate { clients.GetFlowStatus(names[2], DataTypes.EndpointType.TTE, 0); });

                string name = BindTemp(clients, true, 1, endpointTopic)[0];
                PublishOne(clients, endpointTopic, null);
                Assert.Equal(31, TestSupport.WaitForRecv(clients, 0, 31));
                // ClearSubscriptionMemory also removes the new temporary endpoint. The next
                // message is not received and its flow lookup fails.
                clients.ClearSubscriptionMemory();
                PublishOne(clients, endpointTopic, null);
                AssertRecvStays(clients, 31);
                Assert.Throws<KeyNotFoundException>(delegate { clients.GetFlowStatus(name, DataTypes.EndpointType.TTE, 0); });
            }
        }

        [Fact]
        public void MappedTopicRoutesIntoTheQueueUntilUnmapped()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("map/q");
                string topic = TestSupport.UniqueName("map/t");
                Provision(clients, queue, false, true);
                BindQueue(clients, queue, "", true, false, false, 0);
                // Maps the topic into the queue (true adds). The false call below removes the
                // mapping.
                clients.MapTopics(queue, new List<string> { topic }, true);

                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[] { topic }, new string[0], 10), new StatsProperties());
                Assert.Equal(10, TestSupport.WaitForRecv(clients, 0, 10));

                clients.MapTopics(queue, new List<string> { topic }, false);
                PublishOne(clients, topic, null);
                AssertRecvStays(clients, 10);
            }
        }

        [Fact]
        public void ExclusiveQueueFlowTurnsActiveWhenTheActiveOneUnbinds()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(2), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("afi/q");
                Provision(clients, queue, false, true);
                // Both clients bind with AFI asked for. Client 0, bound first, is expected to get
                // the ACTIVE flow.
                BindQueue(clients, queue, "", true, true, false, 0);
                BindQueue(clients, queue, "", true, true, false, 1);

                Func<int, string> afi = delegate (int clientIndex)
                {
                    return clients.GetFlowStatus(queue, DataTypes.EndpointType.DQE, clientIndex).getAfiStateString();
                };
                // The WaitUntil results are ignored. The assertions after them report the state
                // actually reached.
                TestSupport.WaitUntil(delegate { return afi(0) == "ACTIVE" && afi(1) == "INACTIVE"; }, 2000);
                Assert.Equal("ACTIVE", afi(0));
                Assert.Equal("INACTIVE", afi(1));

                // Client 0 unbinds, so client 1's flow should become ACTIVE.
                BindQueue(clients, queue, "", false, false, false, 0);
                TestSupport.WaitUntil(delegate { return afi(1) == "ACTIVE"; }, 2000);
                Assert.Equal("ACTIVE", afi(1));
            }
        }

        [Fact]
        public void LastAckedMsgIdIsTheNumberEachClientPublished()
        {
            StatsProperties stats = new StatsProperties();
            stats.WantOrderCheck = true;
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(2), stats))
            {
                string queue = TestSupport.UniqueName("ack/q");
                Provision(clients, queue, false, true);

                // 20 messages across two clients, so each client publishes 10.
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 20), stats);

                // Each client's last acknowledged id equals the 10 it sent. WaitUntil lets the
                // acknowledgements arrive before the comparison.
                List<string> expected = new List<string> { "10", "10" };
                TestSupport.WaitUntil(delegate { return expected.SequenceEqual(clients.getLastAckedMsgId(PerfClientCollection.ALL_CLIENTS_INDEX)); }, 2000);
                Assert.Equal(expected, clients.getLastAckedMsgId(PerfClientCollection.ALL_CLIENTS_INDEX));
            }
        }

        [Fact]
        public void PublishToAMissingQueueIsRejectedIntoTheLastErrorResponse()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                // The queue was never provisioned, so the publish is expected to end in a negative
                // acknowledgement.
                PublishOne(clients, null, TestSupport.UniqueName("missing/q"));

                Assert.True(TestSupport.WaitUntil(delegate { return TestSupport.RxStat(clients, 0, PerfStats.StatType.NumNackEvents) == 1; }, 2000));
                Assert.Equal(0, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumAckEvents));
                // The rejection is kept as client 0's last error response, with the
                // UNKNOWN_QUEUE_NAME subcode.
                Assert.Equal(SDKErrorSubcode.UNKNOWN_QUEUE_NAME, clients.GetLastErrorResponse(0).SubCode);
            }
        }

        [Fact]
        public void ReplayFromTheBeginningDeliversEarlierMessagesAgain()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("replay/q");
                Provision(clients, queue, false, true);
                BindQueue(clients, queue, "", true, false, false, 0);
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 10), new StatsProperties());
                Assert.Equal(10, TestSupport.WaitForRecv(clients, 0, 10));
                // The unbind leaves the queue in place, so the next bind can ask for replay.
                BindQueue(clients, queue, "", false, false, false, 0);

                // wantReplay set asks for replay from the beginning. The 10 messages already
                // consumed come again: 10 + 10 = 20, and no more follow.
                BindQueue(clients, queue, "", true, false, true, 0);
                Assert.Equal(20, TestSupport.WaitForRecv(clients, 0, 20));
                AssertRecvStays(clients, 20);
            }
        }
    }
}
