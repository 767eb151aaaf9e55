using System;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// What a queue browser thread browses and how it deletes what it browsed. -1 and "" leave the
    /// matching browser setting at its default.
    /// </summary>
    public class QueueBrowserProperties : ICloneable
    {
        private string[] m_queuesList;
        private int m_deleteFrequency;
        private int m_deleteBufSize;
        private int m_flowReconnectAttempts;
        private int m_flowReconnectIntervalInMsecs;
        private string m_selector;

        public QueueBrowserProperties()
        {
            m_queuesList = new string[0];
            m_deleteFrequency = 0;
            m_deleteBufSize = 0;
            m_flowReconnectAttempts = -1;
            m_flowReconnectIntervalInMsecs = -1;
            m_selector = "";
        }

        public string[] QueuesList { get { return m_queuesList; } set { m_queuesList = value; } }
        /// <summary>
        /// Every DeleteFrequency-th browsed message is deleted; 0 deletes none.
        /// </summary>
        public int DeleteFrequency { get { return m_deleteFrequency; } set { m_deleteFrequency = value; } }
        /// <summary>
        /// Above 0, browsed messages are collected and deleted in batches of this size.
        /// </summary>
        public int DeleteBufSize { get { return m_deleteBufSize; } set { m_deleteBufSize = value; } }
        public int FlowReconnectAttempts { get { return m_flowReconnectAttempts; } set { m_flowReconnectAttempts = value; } }
        public int FlowReconnectIntervalInMsecs { get { return m_flowReconnectIntervalInMsecs; } set { m_flowReconnectIntervalInMsecs = value; } }
        public string Selector { get { return m_selector; } set { m_selector = value; } }

        /// <summary>
        /// A copy with its own queues array.
        /// </summary>
        public object Clone()
        {
            QueueBrowserProperties copy = (QueueBrowserProperties)this.MemberwiseClone();
            if (m_queuesList != null)
            {
                copy.m_queuesList = (string[])m_queuesList.Clone();
            }
            return copy;
        }
    }
}
