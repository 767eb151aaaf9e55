/*
 * Runs the PerfClientCollection jobs over connected clients: transacted publishing and receiving,
 * single cache requests and the cache requesting thread, the structured-data check and queue
 * browsing with deletes. Each case uses uniquely named queues or topics, so cases do not share a
 * destination, and most expectations are read from client 0's receive stats after Settled. Because
 * Settled waits for a minimum and then pauses, an assertion of an exact value also catches late or
 * surplus messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BrireRen.Talvovio.Messaging.Cache;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// The transacted session, cache request, structured-data check and queue browsing jobs of
    /// PerfClientCollection.
    /// </summary>
    public class TransactionCacheBrowseJobTests
    {
        private static void ProvisionQueue(PerfClientCollection clients, string queue)
        {
            // Provisions the queue through the collection's endpoint provisioning job.
            clients.EndpointProvisioning(new List<string> { queue }, false, true, null, -1, -1, null, -1, null, -1, 0);
        }

        private static void BindQueue(PerfClientCollection clients, string queue, string transactedSessionName)
        {
            // A non-empty transactedSessionName binds the queue inside that transacted session, so
            // what it receives falls under that session's commits and rollbacks.
            clients.QueueUpdate(new List<string> { queue }, new List<string> { "" }, true, false, false, transactedSessionName, -1, -1, false, "", "", 0);
        }

        /// <summary>
        /// Waits until client 0's stat reaches at least expected, gives anything still on its way
        /// time to arrive, and returns the stat.
        /// </summary>
        private static long Settled(PerfClientCollection clients, PerfStats.StatType stat, long expected)
        {
            // If the count never gets there the wait simply ends after its limit; the caller's
            // exact assertion then reports the shortfall.
            TestSupport.WaitUntil(delegate { return TestSupport.RxStat(clients, 0, stat) >= expected; }, 5000);
            // Without this pause an exact assertion could pass before extra messages had arrived.
            Thread.Sleep(200);
            return TestSupport.RxStat(clients, 0, stat);
        }

        private static PerfClientCollection ConnectedWithCache()
        {
            ClientProperties clientProps = TestSupport.NewClientProps(1);
            clientProps.CacheName = "cache";
            return TestSupport.Connected(clientProps, new StatsProperties());
        }

        private static void CacheRequest(PerfClientCollection clients, string topic, bool waitForConfirm)
        {
            clients.CacheRequest(new List<string> { topic }, false, CacheLiveDataAction.FLOW_THRU, waitForConfirm, -1, -1, 0);
        }

        [Fact]
        public void TransactedPublishDeliversOnlyCommittedTransactions()
        {
            using (PerfClientCollection receiver = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            using (PerfClientCollection publisher = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("xa/pub");
                ProvisionQueue(receiver, queue);
                BindQueue(receiver, queue, "");
                // With zero sizes the session does no commits of its own; the publish properties
                // below set the transaction size and rollbacks.
                string name = publisher.OpenTransactedSession(0, 0, 0, 0);
                Assert.False(String.IsNullOrEmpty(name));

                // Transactions of 5 with every 2nd rolled back: 1-5 committed, 6-10 rolled back,
                // 11-12 left open by SkipFinalCommit until CommitTransaction.
                PublishProperties publishProps = TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 12);
                publishProps.ADTransactedSessionNameList = new string[] { name };
                publishProps.ADTransactionSize = 5;
                publishProps.ADTransactionRollbackInterval = 2;
                publishProps.SkipFinalCommit = true;
                // Exactly 5 arrive: the rolled-back transaction delivers nothing, and the open one
                // nothing yet.
                TestSupport.PublishAll(publisher, publishProps, new StatsProperties());
                Assert.Equal(5, Settled(receiver, PerfStats.StatType.NumMsgsRecv, 5));

                // Committing the open transaction releases messages 11 and 12, bringing the total
                // to 7.
                publisher.CommitTransaction(name, false, 0);
                Assert.Equal(7, Settled(receiver, PerfStats.StatType.NumMsgsRecv, 7));

                publisher.CloseTransactedSession(name, 0);
                // Once closed, the name is no longer known and CommitTransaction throws
                // ApplicationException.
                Assert.Throws<ApplicationException>(delegate { publisher.CommitTransaction(name, false, 0); });
                string first = publisher.OpenTransactedSession(0, 0, 0, 0);
                // Each open returns a new name, so several sessions live side by side on one
                // collection.
                string second = publisher.OpenTransactedSession(0, 0, 0, 0);
                Assert.NotEqual(first, second);
                // Closes every open session, so neither name can be committed afterwards.
                publisher.CloseAllTransactedSessions();
                Assert.Throws<ApplicationException>(delegate { publisher.CommitTransaction(first, false, 0); });
                Assert.Throws<ApplicationException>(delegate { publisher.CommitTransaction(second, false, 0); });
            }
        }

        [Fact]
        public void TransactedReceiveRedeliversRolledBackMessagesAndCountsThemOnce()
        {
            StatsProperties stats = new StatsProperties();
            stats.WantOrderCheck = true;
            using (PerfClientCollection receiver = TestSupport.Connected(TestSupport.NewClientProps(1), stats))
            using (PerfClientCollection publisher = TestSupport.Connected(TestSupport.NewClientProps(1), stats))
            {
                string queue = TestSupport.UniqueName("xa/recv");
                ProvisionQueue(receiver, queue);
                // Commits every 5 messages, every 2nd commit a rollback.
                string name = receiver.OpenTransactedSession(0, 5, 2, 0);
                // Binding inside the session makes each received message part of its automatic
                // commits and rollbacks.
                BindQueue(receiver, queue, name);

                TestSupport.PublishAll(publisher, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue }, 20), stats);

                // The count is exactly 20 although rolled-back messages arrive twice: as with
                // PerfStats.Rollback, the receive counters go back to the last commit, so each
                // message counts once when finally committed.
                Assert.Equal(20, Settled(receiver, PerfStats.StatType.NumMsgsRecv, 20));
                // A redelivered count above zero shows that rollbacks really happened.
                Assert.True(TestSupport.RxStat(receiver, 0, PerfStats.StatType.NumMsgsRedelivered) > 0);
                // Rolled-back messages come again in order, so none is seen after a later one.
                Assert.Equal(0, TestSupport.RxStat(receiver, 0, PerfStats.StatType.NumMsgsDuplicate));

                // The closed session's figures stay in the client's stats.
                receiver.CloseTransactedSession(name, 0);
                // No wait is needed: the count had already settled before the close.
                Assert.Equal(20, TestSupport.RxStat(receiver, 0, PerfStats.StatType.NumMsgsRecv));
            }
        }

        [Fact]
        public void CacheRequestsDeliverCachedMessagesAndCountResponses()
        {
            using (PerfClientCollection clients = ConnectedWithCache())
            {
                string topic = TestSupport.UniqueName("cache/req");
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 10), new StatsProperties());

                // The one request brings back all 10 cached messages, counted under
                // NumCacheMsgsRecv.
                CacheRequest(clients, topic, true);
                Assert.Equal(10, Settled(clients, PerfStats.StatType.NumCacheMsgsRecv, 10));
                PerfStats rx = clients.GetRxStats(0);
                Assert.Equal(1, rx.GetStat(PerfStats.StatType.NumCacheReqSent));
                Assert.Equal(1, rx.GetStat(PerfStats.StatType.NumCacheRespRecv));
                Assert.Equal(1, rx.GetStat(PerfStats.StatType.NumCacheReqOk));

                // Without waiting for confirmation the response still arrives and is counted;
                // Settled waits for it.
                CacheRequest(clients, topic, false);
                Assert.Equal(20, Settled(clients, PerfStats.StatType.NumCacheMsgsRecv, 20));
                Assert.Equal(2, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheRespRecv));
                Assert.Equal(2, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheReqOk));

                // A topic never published has nothing cached, so the request ends as incomplete
                // with no data; the total later reaches exactly 30, so it added no messages.
                CacheRequest(clients, TestSupport.UniqueName("cache/empty"), true);
                Assert.Equal(1, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheReqIncompNoData));

                // A demux id and flags are parsed off; the request goes to the topic alone.
                CacheRequest(clients, String.Format("d1<DEMUX_ID/>{0}<TOPIC_END/>DA=1", topic), true);
                // The stripped request is answered like a plain one, adding 10 for a total of 30.
                Assert.Equal(30, Settled(clients, PerfStats.StatType.NumCacheMsgsRecv, 30));

                // Whether the cancel or the answer comes first, the request gets one response.
                CacheRequest(clients, topic, false);
                clients.CancelCacheRequests(0);
                // Plain, unconfirmed, empty, demux and this last request make 5 sent, and each
                // gets exactly one response.
                Assert.Equal(5, Settled(clients, PerfStats.StatType.NumCacheRespRecv, 5));
                Assert.Equal(5, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheReqSent));
            }
        }

        [Fact]
        public void CacheRequestingSendsNumMsgsRequestsUntilStopped()
        {
            using (PerfClientCollection clients = ConnectedWithCache())
            {
                string topic = TestSupport.UniqueName("cache/thread");
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 10), new StatsProperties());

                CacheProperties cacheProps = new CacheProperties();
                cacheProps.TopicsList = new string[] { topic };
                // At 100 per second five requests take a small part of the wait below, so the
                // thread should finish on its own.
                cacheProps.MsgRate = 100;
                cacheProps.NumMsgs = 5;
                cacheProps.WaitForConfirm = true;
                clients.StartCacheRequesting(cacheProps);
                Assert.True(TestSupport.WaitUntil(delegate { return !clients.IsCacheRequesting(); }, 3000));
                // Stopping after the thread has already ended changes no count.
                clients.StopCacheRequesting();
                // Five requests, each returning the 10 cached messages, give 50.
                Assert.Equal(50, Settled(clients, PerfStats.StatType.NumCacheMsgsRecv, 50));
                PerfStats rx = clients.GetRxStats(0);
                Assert.Equal(5, rx.GetStat(PerfStats.StatType.NumCacheReqSent));
                Assert.Equal(5, rx.GetStat(PerfStats.StatType.NumCacheRespRecv));
                Assert.Equal(5, rx.GetStat(PerfStats.StatType.NumCacheReqOk));

                // A long run ends at the stop, well before its NumMsgs.
                cacheProps.NumMsgs = 1000;
                // At 100 per second, 1000 requests would take ten seconds.
                clients.StartCacheRequesting(cacheProps);
                Assert.True(clients.IsCacheRequesting());
                Thread.Sleep(100);
                clients.StopCacheRequesting();
                // Stop returns only once requesting has ended, so IsCacheRequesting is already
                // false.
                Assert.False(clients.IsCacheRequesting());
                long sent = TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheReqSent);
                Thread.Sleep(100);
                // The sent count stays put after the stop, so no request leaves late.
                Assert.Equal(sent, TestSupport.RxStat(clients, 0, PerfStats.StatType.NumCacheReqSent));
                // Roughly 100 ms at 100 per second allows about 10; fewer than 100 shows the run
                // was cut short.
                Assert.True(sent < 100);
            }
        }

        [Fact]
        public void SdmCheckPassesStructuredMessagesAndFailsPlainOnes()
        {
            StatsProperties sdmStats = new StatsProperties();
            sdmStats.WantSdmCheck = true;
            using (PerfClientCollection receiver = TestSupport.Connected(TestSupport.NewClientProps(1), sdmStats))
            using (PerfClientCollection publisher = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string topic = TestSupport.UniqueName("sdm");
                receiver.SubscriptionUpdate(new List<string> { topic }, true, "", DataTypes.SubscriptionType.Topic);

                // The publisher connection has plain stats, but the stats given to PublishAll
                // carry WantSdmCheck, and all 20 messages pass the receiver's check.
                TestSupport.PublishAll(publisher, TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 20), sdmStats);
                Assert.Equal(20, Settled(receiver, PerfStats.StatType.NumMsgsCrcSdmOk, 20));
                Assert.Equal(20, TestSupport.RxStat(receiver, 0, PerfStats.StatType.NumMsgsRecv));

                // Published with plain stats properties, this message fails the check, while the
                // ok count stays at 20.
                publisher.PublishMsg(TestSupport.NewPublishProps(MessageDeliveryMode.Direct, new string[] { topic }, new string[0], 1), new StatsProperties(), 0);
                Assert.Equal(1, Settled(receiver, PerfStats.StatType.NumMsgsCrcSdmFail, 1));
                Assert.Equal(20, TestSupport.RxStat(receiver, 0, PerfStats.StatType.NumMsgsCrcSdmOk));
            }
        }

        [Fact]
        public void QueueBrowsingSeesQueuedMessagesAndDeletesEveryNth()
        {
            using (PerfClientCollection clients = TestSupport.Connected(TestSupport.NewClientProps(1), new StatsProperties()))
            {
                string queue = TestSupport.UniqueName("browse/freq");
                string bufQueue = TestSupport.UniqueName("browse/buf");
                ProvisionQueue(clients, queue);
                ProvisionQueue(clients, bufQueue);
                // With two queues the messages alternate between them: 10 each, nobody bound.
                TestSupport.PublishAll(clients, TestSupport.NewPublishProps(MessageDeliveryMode.Persistent, new string[0], new string[] { queue, bufQueue }, 20), new StatsProperties());

                // Every 3rd browsed message is deleted: 3, 6 and 9.
                QueueBrowserProperties browseProps = new QueueBrowserProperties();
                browseProps.QueuesList = new string[] { queue };
                browseProps.DeleteFrequency = 3;
                // Browsed messages count as received, so all 10 show up whatever the browser
                // deletes.
                clients.StartQueueBrowsing(browseProps);
                Assert.Equal(10, Settled(clients, PerfStats.StatType.NumMsgsRecv, 10));
                // Stop returns once browsing has ended.
                clients.StopQueueBrowsing();
                Assert.False(clients.IsQueueBrowsing());

                // Buffers of 5, of which indexes 0, 2 and 4 are deleted: 6 of 10.
                browseProps.QueuesList = new string[] { bufQueue };
                browseProps.DeleteFrequency = 2;
                browseProps.DeleteBufSize = 5;
                // Stats are reset so the second browse counts from 0.
                clients.ResetStats();
                clients.StartQueueBrowsing(browseProps);
                Assert.Equal(10, Settled(clients, PerfStats.StatType.NumMsgsRecv, 10));
                clients.StopQueueBrowsing();

                // Binding the queue delivers what the browse left: 10 minus the 3 deleted gives 7.
                clients.ResetStats();
                BindQueue(clients, queue, "");
                Assert.Equal(7, Settled(clients, PerfStats.StatType.NumMsgsRecv, 7));
                clients.ResetStats();
                // The buffered browse deleted 6 of 10, leaving 4; the first queue is already
                // drained, so all 4 come from bufQueue.
                BindQueue(clients, bufQueue, "");
                Assert.Equal(4, Settled(clients, PerfStats.StatType.NumMsgsRecv, 4));
            }
        }
    }
}
