/*
 * Checks PerfStats on its own, with no connection, by building stats objects directly and feeding
 * them ids, latencies and counters. Results are read back through GetStat or through the text of
 * ToString. The latency and aggregation checks match exact ToString lines, so a change to that
 * report's wording or decimals breaks them even when the figures are right.
 */
using System;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using Xunit;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Tests
{
    /// <summary>
    /// The statistics rules behind the receive and transmit stats: order check, latency warm-up
    /// and buckets, transacted commit/rollback and aggregation.
    /// </summary>
    public class PerfStatsTests
    {
        // One tick per microsecond, so latency ticks read as microseconds.
        private const long FREQUENCY = 1000000;

        [Fact]
        public void CheckOrderFindsDuplicatesAndGaps()
        {
            // No latency buckets and no warm-up here; only the order counters matter.
            PerfStats stats = new PerfStats("order", 0, 0, 0, FREQUENCY);

            Assert.True(stats.CheckOrder(1, 1, false, false));
            Assert.True(stats.CheckOrder(1, 2, false, false));
            // Stream 2 is tracked apart from stream 1, and its first id 7 is taken as a start, not
            // as a gap after 1.
            Assert.True(stats.CheckOrder(2, 7, false, false));
            // A repeat of id 2 on stream 1 fails the check.
            Assert.False(stats.CheckOrder(1, 2, false, false));
            Assert.True(stats.CheckOrder(1, 2, true, false));
            Assert.True(stats.CheckOrder(1, 1, false, true));
            // Going from 2 to 5 skips ids 3 and 4, so the missing count becomes 2 and the call
            // fails; 6 then follows in order.
            Assert.False(stats.CheckOrder(1, 5, false, false));
            Assert.True(stats.CheckOrder(1, 6, false, false));

            // Three calls met an id at or below the last one on stream 1: the failed repeat of 2
            // and the two that passed only because of their flag arguments.
            Assert.Equal(3, stats.GetStat(PerfStats.StatType.NumMsgsDuplicate));
            Assert.Equal(2, stats.GetStat(PerfStats.StatType.NumMsgsMissing));
            Assert.Equal(1, stats.GetStat(PerfStats.StatType.NumMsgsOrderErrors));
        }

        [Fact]
        public void LatencyLeavesOutTheWarmupAndFillsTheBuckets()
        {
            // 4 buckets of 2 us: [0,2) [2,4) [4,6) and the rest.
            PerfStats stats = new PerfStats("latency", 4, 1, 1.0, FREQUENCY);
            DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // The first sample starts the 1 s warm-up, so it and the one at 0.5 s are left out;
            // the sample at exactly 1 s is the first one kept.
            stats.IncLatency(start, 500);
            stats.IncLatency(start.AddSeconds(0.5), 600);
            stats.IncLatency(start.AddSeconds(1), 1);
            stats.IncLatency(start.AddSeconds(2), 3);
            stats.IncLatency(start.AddSeconds(2), 1000);

            string text = stats.ToString();
            Assert.Contains("Latency samples: 3", text);
            Assert.Contains("Latency minimum (us): 1.000", text);
            Assert.Contains("Latency maximum (us): 1000.000", text);
            // The kept samples are 1, 3 and 1000; the median 3 falls in the [2,4) bucket and is
            // reported as that bucket's upper bound, 4.
            Assert.Contains("Latency 50th percentile (us): 4.000", text);
            // 1000 lands in the last, open-ended bucket, which reports the maximum seen rather
            // than a bound.
            Assert.Contains("Latency 99th percentile (us): 1000.000", text);
        }

        [Fact]
        public void RollbackReturnsToTheLastCommit()
        {
            PerfStats stats = new PerfStats("xa", 0, 0, 0, FREQUENCY);
            stats.IncStat(PerfStats.StatType.NumMsgsRecv, 3);
            Assert.True(stats.CheckOrder(1, 3, false, false));
            // Commit marks both the counters and the order-check position as the point that
            // Rollback returns to.
            stats.Commit();

            stats.IncStat(PerfStats.StatType.NumMsgsRecv, 2);
            Assert.True(stats.CheckOrder(1, 4, false, false));
            // Undoes the two received messages and also the move of stream 1 to id 4.
            stats.Rollback();

            Assert.Equal(3, stats.GetStat(PerfStats.StatType.NumMsgsRecv));
            // The rolled-back id comes again in order, not as a duplicate.
            Assert.True(stats.CheckOrder(1, 4, false, false));

            // ResetStats also moves the commit point to zero, so the later rollback lands on 0,
            // not on the 3 committed earlier.
            stats.ResetStats();
            stats.IncStat(PerfStats.StatType.NumMsgsRecv);
            stats.Rollback();
            Assert.Equal(0, stats.GetStat(PerfStats.StatType.NumMsgsRecv));
        }

        [Fact]
        public void AggregateAddsCountersLatencyAndKeys()
        {
            DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            PerfStats first = new PerfStats("1", 4, 0, 0, FREQUENCY);
            PerfStats second = new PerfStats("2", 4, 0, 0, FREQUENCY);
            first.IncStatWithTime(PerfStats.StatType.NumMsgsRecv, start);
            first.IncLatency(start, 1);
            first.IncDemuxStats("d1");
            second.IncStatWithTime(PerfStats.StatType.NumMsgsRecv, start.AddSeconds(1));
            second.IncLatency(start, 3);
            second.IncDemuxStats("d1");

            PerfStats total = new PerfStats();
            // Configure takes the bucket and warm-up settings of first before any counts are
            // merged into the default-constructed total.
            total.Configure(first);
            total.Aggregate(first);
            total.Aggregate(second);

            string text = total.ToString();
            Assert.Equal(2, total.GetStat(PerfStats.StatType.NumMsgsRecv));
            Assert.Contains("Latency samples: 2", text);
            // (1 + 3) / 2 gives the average of 2, and 3, the larger sample, is the 99th
            // percentile.
            Assert.Contains("Latency average (us): 2.000", text);
            Assert.Contains("Latency 99th percentile (us): 3.000", text);
            // Two receives one second apart, at start and at start plus 1 s, give 2.0 per second.
            Assert.Contains("Receive rate (msgs/sec): 2.0", text);
            // Each stats object counted d1 once; aggregation adds the per-id counts to 2.
            Assert.Contains("Demux id 'd1': 2 msgs", text);
        }
    }
}
