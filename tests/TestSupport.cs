using System;
using System.Diagnostics;
using System.Threading;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

// The tests share one in-process router per host name and use timed waits, so they run one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// What the job tests share: properties for clients on the in-process stand-in router, names
    /// no other test uses, and bounded waits.
    /// </summary>
    internal static class TestSupport
    {
        public const string HOST = "localhost";

        private static int s_nameCounter;

        /// <summary>
        /// A topic or endpoint name no other test uses, e.g. "q/7".
        /// </summary>
        public static string UniqueName(string prefix)
        {
            return String.Format("{0}/{1}", prefix, Interlocked.Increment(ref s_nameCounter));
        }

        public static ClientProperties NewClientProps(int numClients)
        {
            ClientProperties clientProps = new ClientProperties();
            clientProps.Host = HOST;
            clientProps.NumClients = numClients;
            return clientProps;
        }

        /// <summary>
        /// Publish properties for numMsgs messages of 100 bytes of XML, unthrottled.
        /// </summary>
        public static PublishProperties NewPublishProps(MessageDeliveryMode mode, string[] topics, string[] queues, long numMsgs)
        {
            PublishProperties publishProps = new PublishProperties();
            publishProps.MsgType = mode;
            publishProps.TopicsList = topics;
            publishProps.QueuesList = queues;
            publishProps.XmlSizeList = new int[] { 100 };
            publishProps.NumMsgsAcrossAllClients = numMsgs;
            return publishProps;
        }

        public static PerfClientCollection Connected(ClientProperties clientProps, StatsProperties stats)
        {
            PerfClientCollection clients = new PerfClientCollection(clientProps, stats);
            clients.Connect();
            return clients;
        }

        /// <summary>
        /// Runs StartPublishing to its end and stops it.
        /// </summary>
        public static void PublishAll(PerfClientCollection clients, PublishProperties publishProps, StatsProperties stats)
        {
            clients.StartPublishing(publishProps, stats);
            Assert.True(WaitUntil(delegate { return !clients.IsPublishing(); }, 5000));
            clients.StopPublishing();
        }

        /// <summary>
        /// Polls the condition every 20 ms until it holds or timeoutMs has passed; returns whether
        /// it held.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static long RxStat(PerfClientCollection clients, int clientIndex, PerfStats.StatType stat)
        {
            return clients.GetRxStats(clientIndex).GetStat(stat);
        }

        /// <summary>
        /// Waits until the client has received at least count messages (5 s at most) and returns
        /// how many it has.
        /// </summary>
        public static long WaitForRecv(PerfClientCollection clients, int clientIndex, long count)
        {
            WaitUntil(delegate { return RxStat(clients, clientIndex, PerfStats.StatType.NumMsgsRecv) >= count; }, 5000);
            return RxStat(clients, clientIndex, PerfStats.StatType.NumMsgsRecv);
        }
    }
}
