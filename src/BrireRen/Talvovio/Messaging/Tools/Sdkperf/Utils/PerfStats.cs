using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils
{
    /// <summary>
    /// Receive or transmit statistics of one client, publisher thread, transacted session or an
    /// aggregate of these: counters by StatType, latency figures with a histogram, a receive time
    /// span, per consumer id and per demux id counts, and message order state.
    /// Counters are updated on messaging callback threads while other threads read them, so every
    /// member takes the object's lock.
    /// </summary>
    public class PerfStats
    {
        /// <summary>
        /// The counters. GetStat reads them; IncStat adds to them.
        /// </summary>
        public enum StatType
        {
            NumMsgsRecv,
            NumMsgsRedelivered,
            NumMsgsOrderChecked,
            /// <summary>Messages that arrived after a gap in their stream (counted by CheckOrder).</summary>
            NumMsgsOrderErrors,
            /// <summary>Messages whose id was seen before on their stream (counted by CheckOrder).</summary>
            NumMsgsDuplicate,
            /// <summary>Message ids skipped over by the gaps CheckOrder found.</summary>
            NumMsgsMissing,
            /// <summary>Messages older than the last replication group message id seen by their client.</summary>
            NumMsgsReplicationGroupOutOfOrder,
            NumMsgsCrcOk,
            NumMsgsCrcFail,
            NumMsgsCrcXmlPayloadOk,
            NumMsgsCrcXmlPayloadFail,
            NumMsgsCrcBinAttachOk,
            NumMsgsCrcBinAttachFail,
            NumMsgsCrcUdOk,
            NumMsgsCrcUdFail,
            NumMsgsCrcSdmOk,
            NumMsgsCrcSdmFail,
            NumMsgsXmlPayload,
            NumMsgsBinAttach,
            NumMsgsUd,
            NumMsgsCid,
            NumMsgsTopic,
            NumMsgsDiSet,
            NumLiveMsgsRecv,
            NumCacheMsgsRecv,
            NumCacheSuspectRecv,
            NumCacheReqSent,
            NumCacheRespRecv,
            NumCacheReqOk,
            NumCacheReqIncompNoData,
            NumCacheReqIncompSuspect,
            NumCacheReqIncompTimeout,
            NumCacheReqIncompCancelled,
            NumCacheReqError,
            NumAckEvents,
            NumNackEvents,
            NumPubMsgsAcked,
            PsmNumTimesBehind,
            /// <summary>The largest delay, in counter ticks, seen by UpdatePsmMaxCyclesBehind. Aggregate keeps the maximum.</summary>
            PsmMaxCyclesBehind
        }

        private static readonly StatType[] s_statTypes = (StatType[])Enum.GetValues(typeof(StatType));

        private readonly object m_lock = new object();

        // Configuration; kept by ResetStats, Commit and Rollback.
        private string m_name;
        private int m_latencyNumBuckets;
        private int m_latencyGranularity;
        private double m_latencyWarmupInSec;
        private long m_frequency;

        // The current figures, and those at the last Commit or ResetStats.
        private StatsData m_data;
        private StatsData m_committed;

        /// <summary>
        /// Unnamed stats without a latency histogram or warm-up, on the HighResolutionCounter
        /// frequency. Configure usually follows.
        /// </summary>
        public PerfStats()
            : this("", 0, 0, 0.0, HighResolutionCounter.Frequency)
        {
        }

        /// <summary>
        /// latencyNumBuckets histogram buckets, each 2^latencyGranularity microseconds wide (0
        /// buckets: no histogram, hence no percentiles); latency samples in the first
        /// latencyWarmupInSec seconds after the first one are left out; frequency is the number of
        /// latency ticks per second.
        /// </summary>
        public PerfStats(string name, int latencyNumBuckets, int latencyGranularity, double latencyWarmupInSec, long frequency)
        {
            m_name = (name == null) ? "" : name;
            m_latencyNumBuckets = latencyNumBuckets;
            m_latencyGranularity = latencyGranularity;
            m_latencyWarmupInSec = latencyWarmupInSec;
            m_frequency = frequency;
            m_data = new StatsData(latencyNumBuckets);
            m_committed = m_data.Clone();
        }

        /// <summary>
        /// Takes the latency settings and frequency of other, so that Aggregate of the two lines
        /// up bucket by bucket; the name is taken only if this one has none. Called before any
        /// latency is counted: the histogram starts empty on the new buckets.
        /// </summary>
        public void Configure(PerfStats other)
        {
            string name;
            int numBuckets;
            int granularity;
            double warmup;
            long frequency;
            lock (other.m_lock)
            {
                name = other.m_name;
                numBuckets = other.m_latencyNumBuckets;
                granularity = other.m_latencyGranularity;
                warmup = other.m_latencyWarmupInSec;
                frequency = other.m_frequency;
            }
            lock (m_lock)
            {
                if (String.IsNullOrEmpty(m_name))
                {
                    m_name = name;
                }
                m_data.Histogram = (numBuckets > 0) ? new long[numBuckets] : null;
                m_committed.Histogram = (numBuckets > 0) ? new long[numBuckets] : null;
                m_latencyNumBuckets = numBuckets;
                m_latencyGranularity = granularity;
                m_latencyWarmupInSec = warmup;
                m_frequency = frequency;
            }
        }

        /// <summary>
        /// Adds one to the counter.
        /// </summary>
        public void IncStat(StatType stat)
        {
            IncStat(stat, 1);
        }

        /// <summary>
        /// Adds n to the counter.
        /// </summary>
        public void IncStat(StatType stat, long n)
        {
            lock (m_lock)
            {
                m_data.Counters[(int)stat] += n;
            }
        }

        /// <summary>
        /// Adds one to the counter and widens the first/last time span by time; the receive rate
        /// in ToString is NumMsgsRecv over that span.
        /// </summary>
        public void IncStatWithTime(StatType stat, DateTime time)
        {
            lock (m_lock)
            {
                m_data.Counters[(int)stat]++;
                m_data.WidenTimes(time, time);
            }
        }

        /// <summary>
        /// The current value of the counter.
        /// </summary>
        public long GetStat(StatType stat)
        {
            lock (m_lock)
            {
                return m_data.Counters[(int)stat];
            }
        }

        /// <summary>
        /// Counts one latency sample of latencyTicks counter ticks, received at recvTime. The first
        /// call's recvTime starts the warm-up; samples received less than LatencyWarmupInSec
        /// seconds after it are left out.
        /// </summary>
        public void IncLatency(DateTime recvTime, long latencyTicks)
        {
            lock (m_lock)
            {
                StatsData d = m_data;
                if (!d.LatencyStarted)
                {
                    d.LatencyStarted = true;
                    d.LatencyWarmupStart = recvTime;
                }
                if ((recvTime - d.LatencyWarmupStart).TotalSeconds < m_latencyWarmupInSec)
                {
                    return;
                }
                if (d.LatencySamples == 0 || latencyTicks < d.LatencyMin)
                {
                    d.LatencyMin = latencyTicks;
                }
                if (d.LatencySamples == 0 || latencyTicks > d.LatencyMax)
                {
                    d.LatencyMax = latencyTicks;
                }
                d.LatencySamples++;
                d.LatencySum += latencyTicks;
                if (d.Histogram != null)
                {
                    d.Histogram[_BucketOf(_TicksToUsec(latencyTicks), m_latencyGranularity, d.Histogram.Length)]++;
                }
            }
        }

        /// <summary>
        /// Checks msgId against the ids seen before on its stream. The first id on a stream sets
        /// the baseline and is in order. The next expected id is the last one plus one; it returns
        /// true. An id at or below the last one is counted as NumMsgsDuplicate and returns true
        /// only if the message was redelivered or republished; the stream stays where it was. An
        /// id beyond the expected one adds the skipped ids to NumMsgsMissing and one
        /// NumMsgsOrderErrors, returns false, and the stream moves on to that id.
        /// </summary>
        public bool CheckOrder(long streamId, long msgId, bool redelivered, bool republished)
        {
            lock (m_lock)
            {
                StatsData d = m_data;
                long lastId;
                if (!d.OrderLastId.TryGetValue(streamId, out lastId))
                {
                    d.OrderLastId[streamId] = msgId;
                    return true;
                }
                long expectedId = lastId + 1;
                if (msgId == expectedId)
                {
                    d.OrderLastId[streamId] = msgId;
                    return true;
                }
                if (msgId < expectedId)
                {
                    d.Counters[(int)StatType.NumMsgsDuplicate]++;
                    return redelivered || republished;
                }
                d.Counters[(int)StatType.NumMsgsMissing] += msgId - expectedId;
                d.Counters[(int)StatType.NumMsgsOrderErrors]++;
                d.OrderLastId[streamId] = msgId;
                return false;
            }
        }

        /// <summary>
        /// Remembers the highest message id seen on the stream.
        /// </summary>
        public void UpdateOrderMemory(long msgId, int streamId)
        {
            lock (m_lock)
            {
                long highest;
                if (!m_data.OrderMemory.TryGetValue(streamId, out highest) || msgId > highest)
                {
                    m_data.OrderMemory[streamId] = msgId;
                }
            }
        }

        /// <summary>
        /// Counts one message for each consumer id in the list; null counts nothing.
        /// </summary>
        public void IncCidStats(IEnumerable<long> consumerIdList)
        {
            if (consumerIdList == null)
            {
                return;
            }
            lock (m_lock)
            {
                foreach (long cid in consumerIdList)
                {
                    long count;
                    m_data.CidCounts.TryGetValue(cid, out count);
                    m_data.CidCounts[cid] = count + 1;
                }
            }
        }

        /// <summary>
        /// Counts one message for the demux id (null counts as "").
        /// </summary>
        public void IncDemuxStats(string demuxId)
        {
            string key = (demuxId == null) ? "" : demuxId;
            lock (m_lock)
            {
                long count;
                m_data.DemuxCounts.TryGetValue(key, out count);
                m_data.DemuxCounts[key] = count + 1;
            }
        }

        /// <summary>
        /// A copy of the client's list of replication group message ids (as strings) to compare
        /// the next message with; empty when the client has none yet.
        /// </summary>
        public List<string> GetReplicationGroupMessageOOODetectionList(CscsmpClient client)
        {
            lock (m_lock)
            {
                List<string> list;
                if (client != null && m_data.RgmidLists.TryGetValue(client, out list))
                {
                    return new List<string>(list);
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// Records the replication group message id msgId of the client's latest message. found
        /// true means no stored entry could be compared, so the id is added; otherwise it replaces
        /// entry idx. ooo true counts the message as NumMsgsReplicationGroupOutOfOrder.
        /// </summary>
        public void UpdateReplicationGroupMessageOOODetection(CscsmpClient client, string msgId, int idx, bool ooo, bool found)
        {
            lock (m_lock)
            {
                if (ooo)
                {
                    m_data.Counters[(int)StatType.NumMsgsReplicationGroupOutOfOrder]++;
                }
                List<string> list;
                if (!m_data.RgmidLists.TryGetValue(client, out list))
                {
                    list = new List<string>();
                    m_data.RgmidLists[client] = list;
                }
                if (found || idx < 0 || idx >= list.Count)
                {
                    list.Add(msgId);
                }
                else
                {
                    list[idx] = msgId;
                }
            }
        }

        /// <summary>
        /// Keeps the largest delay behind schedule, in counter ticks, as PsmMaxCyclesBehind.
        /// </summary>
        public void UpdatePsmMaxCyclesBehind(long cyclesBehind)
        {
            lock (m_lock)
            {
                if (cyclesBehind > m_data.Counters[(int)StatType.PsmMaxCyclesBehind])
                {
                    m_data.Counters[(int)StatType.PsmMaxCyclesBehind] = cyclesBehind;
                }
            }
        }

        /// <summary>
        /// Adds the figures of other: counters (PsmMaxCyclesBehind takes the maximum), per
        /// consumer id and per demux id counts, latency samples, sum, minimum, maximum and
        /// histogram (when both have the same buckets), the highest id per stream of the order
        /// memory; the first/last time span is widened to cover both. The order check state and the replication group lists stay as
        /// they are. Other's figures are copied under its lock first, then added under this one.
        /// </summary>
        public void Aggregate(PerfStats other)
        {
            if (other == null)
            {
                return;
            }
            StatsData src;
            lock (other.m_lock)
            {
                src = other.m_data.Clone();
            }
            lock (m_lock)
            {
                StatsData d = m_data;
                for (int i = 0; i < d.Counters.Length; i++)
                {
                    if (i == (int)StatType.PsmMaxCyclesBehind)
                    {
                        d.Counters[i] = Math.Max(d.Counters[i], src.Counters[i]);
                    }
                    else
                    {
                        d.Counters[i] += src.Counters[i];
                    }
                }
                if (src.HasTimes)
                {
                    d.WidenTimes(src.FirstTime, src.LastTime);
                }
                if (src.LatencySamples > 0)
                {
                    if (d.LatencySamples == 0 || src.LatencyMin < d.LatencyMin)
                    {
                        d.LatencyMin = src.LatencyMin;
                    }
                    if (d.LatencySamples == 0 || src.LatencyMax > d.LatencyMax)
                    {
                        d.LatencyMax = src.LatencyMax;
                    }
                    d.LatencySamples += src.LatencySamples;
                    d.LatencySum += src.LatencySum;
                }
                if (d.Histogram != null && src.Histogram != null && d.Histogram.Length == src.Histogram.Length)
                {
                    for (int i = 0; i < d.Histogram.Length; i++)
                    {
                        d.Histogram[i] += src.Histogram[i];
                    }
                }
                _AddCounts(d.CidCounts, src.CidCounts);
                _AddCounts(d.DemuxCounts, src.DemuxCounts);
                foreach (KeyValuePair<int, long> pair in src.OrderMemory)
                {
                    long highest;
                    if (!d.OrderMemory.TryGetValue(pair.Key, out highest) || pair.Value > highest)
                    {
                        d.OrderMemory[pair.Key] = pair.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Zeros every figure and state (counters, per-key counts, latency and its warm-up, order
        /// state, replication group lists, time span) but keeps the configuration; this is also
        /// the new commit point.
        /// </summary>
        public void ResetStats()
        {
            lock (m_lock)
            {
                m_data = new StatsData(m_latencyNumBuckets);
                m_committed = m_data.Clone();
            }
        }

        /// <summary>
        /// Makes the current figures the point that Rollback returns to.
        /// </summary>
        public void Commit()
        {
            lock (m_lock)
            {
                m_committed = m_data.Clone();
            }
        }

        /// <summary>
        /// Puts every figure and state back to where it was at the last Commit or ResetStats, so
        /// that the messages of a rolled-back transaction are not counted twice when they come
        /// again.
        /// </summary>
        public void Rollback()
        {
            lock (m_lock)
            {
                m_data = m_committed.Clone();
            }
        }

        /// <summary>
        /// One item per line: the name, each non-zero counter, the latency figures in
        /// microseconds (percentiles only with a histogram; each is its bucket's upper bound, at
        /// most the maximum), the receive rate, per consumer id and per demux id counts and the
        /// order memory.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            lock (m_lock)
            {
                StatsData d = m_data;
                CultureInfo ci = CultureInfo.InvariantCulture;
                s.AppendFormat(ci, "PerfStats: {0}", m_name).AppendLine();
                foreach (StatType stat in s_statTypes)
                {
                    long value = d.Counters[(int)stat];
                    if (value != 0)
                    {
                        s.AppendFormat(ci, "  {0}: {1}", stat, value).AppendLine();
                    }
                }
                if (d.LatencySamples > 0)
                {
                    double maxUsec = _TicksToUsec(d.LatencyMax);
                    s.AppendFormat(ci, "  Latency samples: {0}", d.LatencySamples).AppendLine();
                    s.AppendFormat(ci, "  Latency minimum (us): {0:F3}", _TicksToUsec(d.LatencyMin)).AppendLine();
                    s.AppendFormat(ci, "  Latency average (us): {0:F3}", _TicksToUsec(d.LatencySum) / d.LatencySamples).AppendLine();
                    s.AppendFormat(ci, "  Latency maximum (us): {0:F3}", maxUsec).AppendLine();
                    if (d.Histogram != null)
                    {
                        s.AppendFormat(ci, "  Latency 50th percentile (us): {0:F3}", _Percentile(d.Histogram, 50.0, maxUsec)).AppendLine();
                        s.AppendFormat(ci, "  Latency 99th percentile (us): {0:F3}", _Percentile(d.Histogram, 99.0, maxUsec)).AppendLine();
                    }
                }
                long numRecv = d.Counters[(int)StatType.NumMsgsRecv];
                if (numRecv > 0 && d.HasTimes && d.LastTime > d.FirstTime)
                {
                    s.AppendFormat(ci, "  Receive rate (msgs/sec): {0:F1}", numRecv / (d.LastTime - d.FirstTime).TotalSeconds).AppendLine();
                }
                foreach (long cid in _SortedKeys(d.CidCounts))
                {
                    s.AppendFormat(ci, "  Consumer id {0}: {1} msgs", cid, d.CidCounts[cid]).AppendLine();
                }
                foreach (string demuxId in _SortedKeys(d.DemuxCounts))
                {
                    s.AppendFormat(ci, "  Demux id '{0}': {1} msgs", demuxId, d.DemuxCounts[demuxId]).AppendLine();
                }
                foreach (int streamId in _SortedKeys(d.OrderMemory))
                {
                    s.AppendFormat(ci, "  Order memory stream {0}: highest msg id {1}", streamId, d.OrderMemory[streamId]).AppendLine();
                }
            }
            return s.ToString();
        }

        private double _TicksToUsec(long ticks)
        {
            return ticks * 1e6 / m_frequency;
        }

        /// <summary>
        /// The bucket of a latency in microseconds: buckets are 2^granularity wide, negative
        /// latencies go to the first and everything beyond the range to the last.
        /// </summary>
        private static int _BucketOf(double usec, int granularity, int numBuckets)
        {
            double bucket = Math.Floor(usec / Math.Pow(2, granularity));
            if (bucket < 0)
            {
                return 0;
            }
            if (bucket >= numBuckets - 1)
            {
                return numBuckets - 1;
            }
            return (int)bucket;
        }

        /// <summary>
        /// The upper bound, in microseconds, of the bucket holding the percentile, but not more
        /// than the maximum latency; the last bucket has no upper bound, so it gives the maximum.
        /// </summary>
        private double _Percentile(long[] histogram, double percentile, double maxUsec)
        {
            long total = 0;
            foreach (long count in histogram)
            {
                total += count;
            }
            if (total == 0)
            {
                return 0.0;
            }
            long target = Math.Max(1, (long)Math.Ceiling(total * percentile / 100.0));
            long cumulative = 0;
            for (int i = 0; i < histogram.Length - 1; i++)
            {
                cumulative += histogram[i];
                if (cumulative >= target)
                {
                    return Math.Min((i + 1) * Math.Pow(2, m_latencyGranularity), maxUsec);
                }
            }
            return maxUsec;
        }

        private static void _AddCounts<TKey>(Dictionary<TKey, long> dst, Dictionary<TKey, long> src)
        {
            foreach (KeyValuePair<TKey, long> pair in src)
            {
                long count;
                dst.TryGetValue(pair.Key, out count);
                dst[pair.Key] = count + pair.Value;
            }
        }

        private static List<TKey> _SortedKeys<TKey>(Dictionary<TKey, long> map)
        {
            List<TKey> keys = new List<TKey>(map.Keys);
            keys.Sort();
            return keys;
        }

        /// <summary>
        /// Every figure and state that counting changes; Clone gives the deep copy that Commit,
        /// Rollback and Aggregate work with.
        /// </summary>
        private sealed class StatsData
        {
            public long[] Counters;
            public bool HasTimes;
            public DateTime FirstTime;
            public DateTime LastTime;
            public bool LatencyStarted;
            public DateTime LatencyWarmupStart;
            public long LatencySamples;
            public long LatencyMin;
            public long LatencyMax;
            public long LatencySum;
            public long[] Histogram;
            public Dictionary<long, long> CidCounts;
            public Dictionary<string, long> DemuxCounts;
            public Dictionary<long, long> OrderLastId;
            public Dictionary<int, long> OrderMemory;
            public Dictionary<CscsmpClient, List<string>> RgmidLists;

            public StatsData(int numBuckets)
            {
                Counters = new long[s_statTypes.Length];
                Histogram = (numBuckets > 0) ? new long[numBuckets] : null;
                CidCounts = new Dictionary<long, long>();
                DemuxCounts = new Dictionary<string, long>();
                OrderLastId = new Dictionary<long, long>();
                OrderMemory = new Dictionary<int, long>();
                RgmidLists = new Dictionary<CscsmpClient, List<string>>();
            }

            public void WidenTimes(DateTime first, DateTime last)
            {
                if (!HasTimes)
                {
                    HasTimes = true;
                    FirstTime = first;
                    LastTime = last;
                    return;
                }
                if (first < FirstTime)
                {
                    FirstTime = first;
                }
                if (last > LastTime)
                {
                    LastTime = last;
                }
            }

            public StatsData Clone()
            {
                StatsData copy = (StatsData)MemberwiseClone();
                copy.Counters = (long[])Counters.Clone();
                copy.Histogram = (Histogram == null) ? null : (long[])Histogram.Clone();
                copy.CidCounts = new Dictionary<long, long>(CidCounts);
                copy.DemuxCounts = new Dictionary<string, long>(DemuxCounts);
                copy.OrderLastId = new Dictionary<long, long>(OrderLastId);
                copy.OrderMemory = new Dictionary<int, long>(OrderMemory);
                copy.RgmidLists = new Dictionary<CscsmpClient, List<string>>();
                foreach (KeyValuePair<CscsmpClient, List<string>> pair in RgmidLists)
                {
                    copy.RgmidLists[pair.Key] = new List<string>(pair.Value);
                }
                return copy;
            }
        }
    }
}
