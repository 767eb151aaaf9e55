/*
 * Runs one publish-and-receive throughput test and prints the transmit and receive stats. The
 * optional arguments set the topic, the message count and the rate, and build the client, stats
 * and publish settings. A single client connects, subscribes to the topic, publishes, and polls
 * until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Example
{
    /// <summary>
    /// Publishes direct messages on one topic through the in-process stand-in router, receives
    /// them on the same client and prints the transmit and receive stats.
    /// Arguments (all optional): topic, message count, rate per second.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string topic = args.Length > 0 ? args[0] : "perf/topic";
            // Int64.Parse and Double.Parse throw on text that is not a number, so a bad count or
            // rate stops the program here.
            long numMsgs = args.Length > 1 ? Int64.Parse(args[1]) : 1000;
            double rate = args.Length > 2 ? Double.Parse(args[2]) : 500;

            ClientProperties clientProps = new ClientProperties();
            clientProps.Host = "localhost";
            clientProps.NumClients = 1;

            StatsProperties statsProps = new StatsProperties();
            statsProps.WantLatency = true;
            statsProps.WantOrderCheck = true;

            PublishProperties publishProps = new PublishProperties();
            publishProps.MsgType = MessageDeliveryMode.Direct;
            publishProps.TopicsList = new string[] { topic };
            publishProps.XmlSizeList = new int[] { 100 };
            publishProps.NumMsgsAcrossAllClients = numMsgs;
            publishProps.MsgRate = rate;

            PerfClientCollection clients = new PerfClientCollection(clientProps, statsProps);
            clients.Connect();
            // The subscription is added before publishing starts, so this client can receive its
            // own messages from the first one on.
            clients.SubscriptionUpdate(new List<string> { topic }, true, "", Utils.DataTypes.SubscriptionType.Topic);
            clients.StartPublishing(publishProps, statsProps);

            Stopwatch watch = Stopwatch.StartNew();
            // Waits while publishing runs or fewer than numMsgs have arrived, capped at 30
            // seconds; the defaults of 1000 messages at 500 per second need about 2 seconds.
            while ((clients.IsPublishing() || clients.GetRxStats().GetStat(PerfStats.StatType.NumMsgsRecv) < numMsgs)
                   && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            // Publishing may still be running if the 30-second cap ended the wait.
            clients.StopPublishing();

            Console.WriteLine(clients.GetTxStats());
            Console.WriteLine(clients.GetRxStats());
            Console.WriteLine(String.Format("Transmit throughput: {0:F1} msgs/sec", clients.GetTxThroughPut()));

            clients.Disconnect();
            clients.Dispose();
        }
    }
}
