using System;

using BrireRen.Talvovio.Messaging.Cache;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// What a cache request thread asks for: the topics it cycles through, how many requests it
    /// sends and at what rate, and the options of each request.
    /// </summary>
    public class CacheProperties : ICloneable
    {
        private string[] m_topicsList;
        private double m_msgRate;
        private long m_numMsgs;
        private long m_cacheReqMinSeq;
        private long m_cacheReqMaxSeq;
        private CacheLiveDataAction m_liveDataAction;
        private bool m_waitForConfirm;

        public CacheProperties()
        {
            m_topicsList = new string[0];
            m_msgRate = 0;
            m_numMsgs = 0;
            m_cacheReqMinSeq = -1;
            m_cacheReqMaxSeq = -1;
            m_liveDataAction = CacheLiveDataAction.FLOW_THRU;
            m_waitForConfirm = false;
        }

        public string[] TopicsList { get { return m_topicsList; } set { m_topicsList = value; } }
        /// <summary>
        /// Requests per second. The cache thread divides by it, so it must be set above 0.
        /// </summary>
        public double MsgRate { get { return m_msgRate; } set { m_msgRate = value; } }
        public long NumMsgs { get { return m_numMsgs; } set { m_numMsgs = value; } }
        /// <summary>
        /// Sequence range of a request; -1 for both means no range.
        /// </summary>
        public long CacheReqMinSeq { get { return m_cacheReqMinSeq; } set { m_cacheReqMinSeq = value; } }
        public long CacheReqMaxSeq { get { return m_cacheReqMaxSeq; } set { m_cacheReqMaxSeq = value; } }
        public CacheLiveDataAction LiveDataAction { get { return m_liveDataAction; } set { m_liveDataAction = value; } }
        public bool WaitForConfirm { get { return m_waitForConfirm; } set { m_waitForConfirm = value; } }

        /// <summary>
        /// A copy with its own topics array.
        /// </summary>
        public object Clone()
        {
            CacheProperties copy = (CacheProperties)this.MemberwiseClone();
            if (m_topicsList != null)
            {
                copy.m_topicsList = (string[])m_topicsList.Clone();
            }
            return copy;
        }
    }
}
