using System;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// Which checks and statistics a client runs on the messages it sends and receives, and how
    /// latency is bucketed. Every check is off by default.
    /// </summary>
    public class StatsProperties : ICloneable
    {
        private bool m_wantLatency;
        private bool m_wantOrderCheck;
        private bool m_wantOrderMemory;
        private bool m_wantPayloadCheck;
        private bool m_wantCIDStats;
        private bool m_wantFullMsgCheck;
        private bool m_wantSdmCheck;
        private bool m_wantUDCheck;
        private int m_latencyNumBuckets;
        private int m_latencyGranularity;
        private double m_latencyWarmupInSec;

        public StatsProperties()
        {
            m_wantLatency = false;
            m_wantOrderCheck = false;
            m_wantOrderMemory = false;
            m_wantPayloadCheck = false;
            m_wantCIDStats = false;
            m_wantFullMsgCheck = false;
            m_wantSdmCheck = false;
            m_wantUDCheck = false;
            m_latencyNumBuckets = 1024;
            m_latencyGranularity = 0;
            m_latencyWarmupInSec = 0;
        }

        public bool WantLatency { get { return m_wantLatency; } set { m_wantLatency = value; } }
        public bool WantOrderCheck { get { return m_wantOrderCheck; } set { m_wantOrderCheck = value; } }
        public bool WantOrderMemory { get { return m_wantOrderMemory; } set { m_wantOrderMemory = value; } }
        public bool WantPayloadCheck { get { return m_wantPayloadCheck; } set { m_wantPayloadCheck = value; } }
        public bool WantCIDStats { get { return m_wantCIDStats; } set { m_wantCIDStats = value; } }
        public bool WantFullMsgCheck { get { return m_wantFullMsgCheck; } set { m_wantFullMsgCheck = value; } }
        public bool WantSdmCheck { get { return m_wantSdmCheck; } set { m_wantSdmCheck = value; } }
        public bool WantUDCheck { get { return m_wantUDCheck; } set { m_wantUDCheck = value; } }

        /// <summary>
        /// True when any check that needs tool data in the messages is on: latency, order check,
        /// order memory or payload check. Derived, so it cannot be set.
        /// </summary>
        public bool WantToolData
        {
            get
            {
                return m_wantLatency || m_wantOrderCheck || m_wantOrderMemory || m_wantPayloadCheck;
            }
        }

        public int LatencyNumBuckets { get { return m_latencyNumBuckets; } set { m_latencyNumBuckets = value; } }
        public int LatencyGranularity { get { return m_latencyGranularity; } set { m_latencyGranularity = value; } }
        public double LatencyWarmupInSec { get { return m_latencyWarmupInSec; } set { m_latencyWarmupInSec = value; } }

        /// <summary>
        /// A copy; all members are values.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
