/*
 * Wraps one messaging session for a load-testing client. The constructor builds the session
 * properties, opens the session with its callbacks, creates one reusable message per producer and,
 * when a cache name is set, a cache session. Callers then Connect, set up subscriptions and flows,
 * publish, and read stats. Every receive callback (_HandleMessageEvent,
 * _HandleTransactedMessageEvent, DemuxData.HandleMessageEvent, HandleBrowsedMessage) funnels into
 * _ProcessMessage, which decodes tool data and updates a PerfStats instance. Flows are tracked by
 * endpoint name in four maps that StartData, StopData, the unbind methods and flow events all
 * walk. Transacted sessions are kept by name, and their receive stats are folded into m_xaStats
 * when they close.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Globalization;

using BrireRen.Talvovio.Messaging;
using BrireRen.Talvovio.Messaging.Cache;
using BrireRen.Talvovio.Messaging.SDT;
using System.Security.Cryptography.X509Certificates;
using NLog;

using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using static BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils.DataTypes;
using BrireRen.Talvovio.Messaging.Common;


namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core
{
    /// <summary>
    /// Disposable owner of the session, the cache session and the reusable publish messages.
    /// Dispose releases them, and the finalizer runs the same path.
    /// </summary>
    public class CscsmpClient : IDisposable
    {
        public string IdStr { get { return m_clientIdStr; } }
        public int Id { get { return m_clientId; } }

        public ClientProperties ClientProps { get { return m_clientProps; } }
        /// <summary>
        /// Rebuilt on every read into the single m_rxStats object: it is reset, then the main
        /// stats, the closed transacted-session stats and each open transacted session's stats are
        /// summed in. Every caller gets the same object, so values already returned change on the
        /// next read of this property.
        /// </summary>
        public PerfStats RxStats {
            get {
                // first reset, then aggregate so always counting latest values
                // NOTE: current implementation is very inefficient
                m_rxStats.ResetStats(); 
                m_rxStats.Aggregate(m_stats);   // incorporate normal rcv stats
                m_rxStats.Aggregate(m_xaStats); // incorporate closed XA session rcv stats
                foreach (KeyValuePair<string, ClientTransactedSession> pair in m_transactedSessionMap)
                {
                    // incorporate still-active XA session rcv stats
                    m_rxStats.Aggregate(pair.Value.RxPerfStats);
                }
                return m_rxStats;
            }
        }
        public PerfStats Stats { get { return m_stats; } }
        public ToolData RxToolData { get { return m_rxToolData; } }
        
        /// <summary>
        /// The setter keeps a clone, so later edits to the caller's object do not change
        /// publishing. Enabling SDM check also makes InteropTest ignore the send timestamps it
        /// generates, matching what the constructor does for the receive side.
        /// </summary>
        public StatsProperties TxStatsProps {
            get { return m_txStatsProps; }
            set {
                m_txStatsProps = (StatsProperties)value.Clone();
                if (m_txStatsProps.WantSdmCheck)
                    InteropTest.IgnoreGeneratedSendTimestamps = true;
            }
        }

        /// <summary>
        /// Set to true by _HandleSessionEvent on rejected-message, message-too-big, down and
        /// connect-failed events. Only the setter clears it again.
        /// </summary>
        public bool AsyncExceptionOccured { get { return m_asyncExceptionOccured; } set { m_asyncExceptionOccured = value; } }
        /// <summary>
        /// Highest correlation key, which is the published message id, that the ack and nack
        /// handling has accepted. UpdatePublishProps seeds it with the order offset, and each later
        /// ack must be higher to count.
        /// </summary>
        public long LastAckedMsgId { get { return m_highestCorrelationKeyValueAcked; } set { m_highestCorrelationKeyValueAcked = value; } }

        //Tracking of client state
        public enum ClientStateType
        {
            Disconnected,
            Connecting,
            Reconnecting,
            Connected
        }
        /// <summary>
        /// Connect sets only Connecting. Connected comes from the UpNotice or Reconnected session
        /// event, Reconnecting comes from its own event, and Disconnected comes from Disconnect or
        /// a down or connect-failed event.
        /// </summary>
        public ClientStateType ClientState { get { return m_clientState; } set { m_clientState = value; } }
        /// <summary>
        /// Set to true when a replication unknown-flow-name error triggers an automatic reconnect.
        /// Nothing in this class clears it; that is left to the setter.
        /// </summary>
        public bool ReplicationReconnecting { get { return m_replicationReconnecting; } set { m_replicationReconnecting = value; } }

        /// <summary>
        /// Guarded by a lock because API callback threads and the calling thread both record errors
        /// here.
        /// </summary>
        public SDKErrorInfo LastErrorResponse { get { lock (m_lastErrorReponseLock) { return m_lastErrorResponse; } } set { lock (m_lastErrorReponseLock) { m_lastErrorResponse = value; } } }
        /// <summary>
        /// Clears the stored error so a later check sees only errors that happen after this call.
        /// </summary>
        public void ClearLastErrorResponse() { LastErrorResponse = null; }

        /// <summary>
        /// Fixed ASCII bytes built in the static constructor. _BuildMsg writes them as user data
        /// when WantUDCheck is set, and _ProcessMessageSlowPath compares received user data against
        /// them byte for byte.
        /// </summary>
        public static readonly byte[] UserData;

        /// <summary>
        /// Splits the stat ids of GetSdkStat: ids at or above this value select a transmit stat at
        /// id minus offset, and lower ids select a receive stat. For example, 1003 reads transmit
        /// stat 3 and 3 reads receive stat 3.
        /// </summary>
        public static int TX_STAT_OFFSET = 1000;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string m_clientIdStr;
        private int m_clientId;
        private ClientProperties m_clientProps;
        /// <summary>
        /// Receive-side check settings, cloned once in the constructor. The transmit-side copy is
        /// set through TxStatsProps.
        /// </summary>
        private StatsProperties m_rxStatsProps;
        private StatsProperties m_txStatsProps;
        private IContext m_context;
        private ISession m_session;
        private ICacheSession m_cacheSession;
        /// <summary>
        /// Passed in by the creator and updated directly by the main receive path, by session
        /// events and by cache events.
        /// </summary>
        private PerfStats m_stats;
        /// <summary>
        /// Holds the receive stats of transacted sessions that have closed, so their counts survive
        /// removal from m_transactedSessionMap.
        /// </summary>
        private PerfStats m_xaStats;
        /// <summary>
        /// Scratch total that the RxStats getter rebuilds on every read.
        /// </summary>
        private PerfStats m_rxStats;
        /// <summary>
        /// This client's own connected flag. It is set only after Connect fully succeeds and
        /// cleared by Disconnect or by a replication reconnect.
        /// </summary>
        private bool m_isConnected;
        /// <summary>
        /// Reused for every message on the main receive path and the demux path. It is cleared
        /// before each decode, so it only ever holds the current message's data.
        /// </summary>
        private ToolData m_rxToolData;
        /// <summary>
        /// Cache request id, starting at 0. CacheRequest moves it forward once per topic that is
        /// sent without an exception.
        /// </summary>
        private long m_requestId;
        /// <summary>
        /// Durable queue flows keyed by queue name, filled by QueueUpdate.
        /// </summary>
        private Dictionary<string, FlowData> m_queuesMap;
        /// <summary>
        /// Durable topic endpoint flows keyed by endpoint name, filled by TopicUpdate.
        /// </summary>
        private Dictionary<string, FlowData> m_topicsMap;
        /// <summary>
        /// Temporary queue flows keyed by the encoded destination name, the same key that
        /// _GetFlowStatus builds.
        /// </summary>
        private Dictionary<string, FlowData> m_tempQueuesMap;
        /// <summary>
        /// Non-durable topic endpoint flows keyed by the endpoint name the API assigns.
        /// </summary>
        private Dictionary<string, FlowData> m_tempTopicsMap;
        /// <summary>
        /// Maps a demux id to its DemuxData, which in turn holds one dispatch target per topic
        /// name.
        /// </summary>
        private Dictionary<string, DemuxData> m_demuxIdToDataMap;
        private object m_lastErrorReponseLock;
        private SDKErrorInfo m_lastErrorResponse;
        /// <summary>
        /// Holds one reusable message per producer index. The slot is replaced when SDM check is
        /// on.
        /// </summary>
        private List<IMessage> m_pubMsgsList = new List<IMessage>();
        /// <summary>
        /// Holds one send vector per producer index. It stays null until UpdatePublishProps is
        /// called with SendMultiple above 0.
        /// </summary>
        private List<IMessage[]> m_sendVectList = new List<IMessage[]>();
        /// <summary>
        /// Set only by UpdatePublishProps. UpdateToolData and _BuildMsg read it directly, so that
        /// method must run before publishing. It is one field for the whole client, so the last
        /// call applies to every producer.
        /// </summary>
        private PublishProperties m_pubProps;
        private long m_highestCorrelationKeyValueAcked;
        private ClientStateType m_clientState;
        private bool m_replicationReconnecting;
        /// <summary>
        /// Open transacted sessions keyed by the session name the API assigns.
        /// </summary>
        private Dictionary<string, ClientTransactedSession> m_transactedSessionMap;
        /// <summary>
        /// Lets _HandleTransactedMessageEvent find the owning transacted session, and so its stats,
        /// from the flow that delivered a message.
        /// </summary>
        private Dictionary<IFlow, ClientTransactedSession> m_flowTransactedSessionMap;
        /// <summary>
        /// Transacted session that PublishMsg and CommitTransactionOnCurrPub use. It is null when
        /// publishing goes straight to the main session.
        /// </summary>
        private ClientTransactedSession m_currentPubTransactedSession;
        private bool m_wantSlowSubDelay;
        /// <summary>
        /// Volatile because the receive thread polls it inside the sleep loop while the calling
        /// thread clears and sets it around subscription and flow changes.
        /// </summary>
        private volatile bool m_slowSubDelayEnabled;
        private bool m_wantCacheMsgStats;
        private bool m_asyncExceptionOccured;
        private bool m_wantMsgDump;
        private bool m_wantDIStats;
        /// <summary>
        /// True when any per-message check beyond latency is enabled. It gates both the tool-data
        /// decode and _ProcessMessageSlowPath.
        /// </summary>
        private bool m_wantSlowPath;
        /// <summary>
        /// When true, tool data travels as user properties instead of a prefix in the binary
        /// attachment, on both the sending and receiving side.
        /// </summary>
        private bool m_wantUserPropToolData;
        private bool m_pubWantToolData;

        static CscsmpClient()
        {
            // Builds the user-data bytes once for all clients.
            UserData = new System.Text.ASCIIEncoding().GetBytes("abcdefghijklmnopqrstuvwxyz0123456789");
        }

        /// <summary>
        /// Everything the callbacks read (stats, props, flags, maps) is set before CreateSession
        /// registers _HandleMessageEvent and _HandleSessionEvent.
        /// </summary>
        public CscsmpClient(int id, ClientProperties clientProps, PerfStats stats, StatsProperties statsCust, IContext context)
        {
            m_clientIdStr = clientProps.GenerateClientIdStr(id);
            m_clientId = id;
            m_clientProps = clientProps;
            m_context = context;
            m_stats = stats;
            // Both extra PerfStats objects are set up from m_stats so they can be combined with it
            // in RxStats.
            m_xaStats = new PerfStats();
            m_xaStats.Configure(m_stats);
            m_rxStats = new PerfStats();
            m_rxStats.Configure(m_stats);

            m_rxStatsProps = (StatsProperties)statsCust.Clone();
            // Goes through the property setter, so the setter's own clone and its SDM side effect
            // both apply.
            TxStatsProps = (StatsProperties)statsCust.Clone();
            
            m_queuesMap = new Dictionary<string, FlowData>();
            m_topicsMap = new Dictionary<string, FlowData>();
            m_tempTopicsMap = new Dictionary<string, FlowData>();
            m_tempQueuesMap = new Dictionary<string, FlowData>();
            m_demuxIdToDataMap = new Dictionary<string, DemuxData>();
            m_transactedSessionMap = new Dictionary<string, ClientTransactedSession>();
            m_flowTransactedSessionMap = new Dictionary<IFlow, ClientTransactedSession>();
            m_currentPubTransactedSession = null;
            m_lastErrorReponseLock = new Object();

            LastAckedMsgId = 0;

            // Test data for SDM checks is prepared once per client here and released again in
            // Dispose.
            if (m_rxStatsProps.WantSdmCheck)
            {
                InteropTest.initTests();
                InteropTest.IgnoreGeneratedSendTimestamps = true;
            }
            // A non-empty cache name turns on cache live, cached and suspect counting in the slow
            // path.
            if (clientProps.CacheName != "")
                m_wantCacheMsgStats = true;

            if (m_clientProps.SlowSubDelayInMsec > 0)
            {
                m_wantSlowSubDelay = true;
            }
            // Starts enabled, so messages that arrive before any subscription change can already
            // be delayed.
            m_slowSubDelayEnabled = true;

            m_wantMsgDump = m_clientProps.WantMsgDump;
            m_wantDIStats = m_clientProps.WantDIStats;
            m_wantUserPropToolData = m_clientProps.WantUserPropToolData;
            // Latency alone does not force the slow path; _ProcessMessage decodes tool data for
            // latency separately.
            if (m_rxStatsProps.WantPayloadCheck || m_rxStatsProps.WantOrderCheck || m_rxStatsProps.WantOrderMemory ||
                m_rxStatsProps.WantCIDStats || m_rxStatsProps.WantFullMsgCheck || m_rxStatsProps.WantSdmCheck ||
                m_wantCacheMsgStats || m_wantMsgDump || m_wantSlowSubDelay || m_wantDIStats)
            {
                m_wantSlowPath = true;
            }

            m_pubWantToolData = m_txStatsProps.WantToolData;
 
            m_isConnected = false;

            m_rxToolData = new ToolData();

            // create session, assign properties
            SessionProperties sessionProps = _PopulateSessionProperties();
            // The session delivers direct messages to _HandleMessageEvent and session events to
            // _HandleSessionEvent.
            m_session = m_context.CreateSession(sessionProps, _HandleMessageEvent, _HandleSessionEvent);

            // Slot i belongs to producer index i. PublishMsg, ResetMsg and publishSendMultiple all
            // index by producerIndex, so NumPubsPerClient bounds the valid indexes.
            for (int i = 0; i < m_clientProps.NumPubsPerClient; i++)
            {
                //create message, need to reset after each message is sent
                m_pubMsgsList.Add(m_session.CreateMessage());
                m_sendVectList.Add(null); // Will be allocated by publishing thread if it needs it  
            }

            // Each cache setting of -1 leaves the API default, so only values that were configured
            // are written.
            if (m_clientProps.CacheName != "")
            {
                CacheSessionProperties cacheProps = new CacheSessionProperties();
                cacheProps.CacheName = m_clientProps.CacheName;
                if (m_clientProps.CacheMaxMsgsPerTopic != -1)
                    cacheProps.MaxMessagesPerTopic = m_clientProps.CacheMaxMsgsPerTopic;
                if (m_clientProps.CacheMaxAge != -1)
                    cacheProps.MaxMessageAgeInSecs = m_clientProps.CacheMaxAge;
                if (m_clientProps.CacheTimeoutInMsecs != -1)
                    cacheProps.CacheRequestTimeoutInMsecs = m_clientProps.CacheTimeoutInMsecs;

                // With WantPropsClone, the API receives a clone instead of the object built here.
                // The same pattern repeats for flow, endpoint and session properties.
                if (m_clientProps.WantPropsClone)
                    cacheProps = (CacheSessionProperties)cacheProps.Clone();
                m_cacheSession = m_session.CreateCacheSession(cacheProps);
                // Prints the session and the session seen through the cache session to the
                // console.
                Console.WriteLine(m_session);
                Console.WriteLine(m_cacheSession.GetSession());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the reusable messages, then the send vectors, then the cache session, then the
        /// session, and finally the SDM test data.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // free messages
            foreach (IMessage msg in m_pubMsgsList)
            {
                if (msg != null)
                {
                    msg.Dispose();
                }
            }
            m_pubMsgsList.Clear();

            // free send vectors
            foreach (IMessage[] vect in m_sendVectList)
            {
                // Send vectors that were never allocated are still null and are skipped.
                if (vect != null) {
                    foreach (IMessage msg in vect) {
                        msg.Dispose();
                    }
                }
            }

            //destroy cache session
            if (m_cacheSession != null)
                m_cacheSession.Dispose();

            // free session
            if (m_session != null)
            {
                m_session.Dispose();
            }

            // Matches the InteropTest.initTests call in the constructor.
            if (m_rxStatsProps.WantSdmCheck)
            {
                InteropTest.cleanupTests();
            }
        }

        /// <summary>
        /// Runs the same release path if Dispose was never called.
        /// </summary>
        ~CscsmpClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Adds or removes direct subscriptions, one per entry. Auto resolves to XPE when the
        /// session can publish XPE, otherwise to topics. When clientName is non-empty, the
        /// subscriptions are made on behalf of that client instead of this session.
        /// </summary>
        public void SubscriptionUpdate(List<string> subscriptionsList, bool isAdding, string clientName, SubscriptionType subscriptionType)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted SubscriptionUpdate when session was null");
            }
            // Stops any slow-subscriber sleep in the receive path while the subscribe calls below
            // block.
            m_slowSubDelayEnabled = false;
            
            try {
                //figure out if the sent in strings are XPE or topics or want auto
                if (subscriptionType == SubscriptionType.Auto)
                {
                    if (m_session.IsCapable(CapabilityType.XpePublish))
                    {
                        subscriptionType = SubscriptionType.Xpe;
                    }
                    else
                    {
                        subscriptionType = SubscriptionType.Topic;
                    }
                }

                IEndpoint clientNameEndpoint = null;
                // An empty clientName leaves the endpoint null, which subscribes this session
                // itself.
                if(clientName != "") {
                    clientNameEndpoint = ContextFactory.Instance.CreateClientName(clientName);
                }

                int n = 0;
                if (subscriptionType == SubscriptionType.Xpe)
                {
                    foreach (string subToken in subscriptionsList)
                    {
                        int flags = 0;
                        // Only the last entry waits for confirmation, so a list is confirmed once
                        // at its end. With 3 entries, only the entry at n = 2 gets WaitForConfirm.
                        if (n == subscriptionsList.Count - 1)
                            flags |= SubscribeFlag.WaitForConfirm;
                        XpeProperties xpeProps = _BuildXpeFromExpression(subToken);
                        xpeProps.IsFilter = false; // Publishing  so NOT in filter mode
                        IXpe xpeSub = ContextFactory.Instance.CreateXpe(xpeProps);
                        if (isAdding)
                            m_session.Subscribe(clientNameEndpoint, xpeSub, flags, null);
                        else
                            m_session.Unsubscribe(clientNameEndpoint, xpeSub, flags, null);
                        n++;
                    }
                }
                else
                {
                    foreach (string subToken in subscriptionsList)
                    {
                        TopicProperties topicProps = null;
                        string demuxId;
                        int flags;

                        // The expression can carry a demux id prefix and DA or DLO options; see
                        // _BuildTopicFromExpression.
                        _BuildTopicFromExpression(subToken, out topicProps, out demuxId, out flags);

                        ITopic topicSub = ContextFactory.Instance.CreateTopic(topicProps);
                        if (n == subscriptionsList.Count - 1)
                            flags |= SubscribeFlag.WaitForConfirm;

                        // A dispatch target is created when this demux id has none for this topic
                        // name. The subscription then goes through that target, so matching
                        // messages reach DemuxData.HandleMessageEvent instead of
                        // _HandleMessageEvent.
                        if (demuxId != "")
                        {
                            if (!m_demuxIdToDataMap.ContainsKey(demuxId) || m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name) == null)
                            {
                                m_demuxIdToDataMap[demuxId] = new DemuxData();
                                m_demuxIdToDataMap[demuxId].Client = this;
                                m_demuxIdToDataMap[demuxId].DemuxId = demuxId;
                                IDispatchTarget dispatchTarget = m_session.CreateDispatchTarget(topicSub, m_demuxIdToDataMap[demuxId].HandleMessageEvent);
                                m_demuxIdToDataMap[demuxId].SetDispatchTarget(topicSub.Name, dispatchTarget);
                            }

                            if (isAdding)
                                m_session.Subscribe(m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name), flags, null);
                            else
                                m_session.Unsubscribe(m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name), flags, null);
                        }
                        else
                        {
                            if (isAdding)
                                m_session.Subscribe(clientNameEndpoint, topicSub, flags, null);
                            else
                                m_session.Unsubscribe(clientNameEndpoint, topicSub, flags, null);
                        }
                        n++;
                    }
                }
            }

            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }

            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Binds or unbinds durable topic endpoint flows, one per dteList entry. When adding, entry
        /// i binds endpoint dteList[i] with topic topicList[i]. When removing, topicList is not
        /// used, and unsubscribe also drops the endpoint's topic subscription.
        /// </summary>
        public void TopicUpdate(List<string> dteList, List<string> topicList, List<string> selectorList,
            bool isAdding, bool unsubscribe, bool noLocal, bool wantActiveFlowIndication, string transactedSessionName,
            int flowReconnectAttempts, int flowReconnectIntervalInMsecs, bool wantReplay, string wantReplayFromDate, string wantReplayFromMsgId)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted TopicUpdate when session was null");
            }

            if (isAdding)
            {
                if (dteList.Count != topicList.Count)
                {
                    throw new ApplicationException("Error updating topics. Lists not of equal size");
                }

                // An empty selector list or a first entry of "" means no selectors. Otherwise the
                // lists must all be the same size, or there must be exactly one selector. For
                // example, 3 endpoints with 1 selector passes, but 3 endpoints with 2 selectors
                // throws.
                if (selectorList.Count == 0 || selectorList[0] == "")
                {
                    if (dteList.Count != topicList.Count)
                    {
                        throw new ApplicationException("Error updating topics. Lists not of equal size");
                    }
                }
                else if (dteList.Count != selectorList.Count || selectorList.Count != topicList.Count || dteList.Count != topicList.Count)
                {
                    if (selectorList.Count != 1)
                    {
                        throw new ApplicationException("Error updating topics. Selector, DTE and Topic list are not of the same size");
                    }
                }
            }
            m_slowSubDelayEnabled = false;

            try
            {
                for (int i = 0; i < dteList.Count; i++)
                {
                    if (isAdding)
                    {
                        // The FlowData is linked to this client so flow events can be traced back
                        // to it.
                        FlowData f = new FlowData(this);

                        //create the end point object to give to the API
                        ITopicEndpoint dteEndpoint = ContextFactory.Instance.CreateDurableTopicEndpointEx(dteList[i]);

                        //create topic
                        ISubscription topic = ContextFactory.Instance.CreateTopic(topicList[i]);

                        //assign flow properties
                        FlowProperties flowProps = new FlowProperties();
                        // Flows bind in blocking mode here, unlike the subscriber-endpoint flow in
                        // Connect.
                        flowProps.BindBlocking = true;
                        flowProps.NoLocal = noLocal;
                        flowProps.ActiveFlowInd = wantActiveFlowIndication;
                        
                        //Set subscribe window size, if set
                        if (m_clientProps.ADSubscribeWindowSize != -1)
                        {
                            flowProps.WindowSize = m_clientProps.ADSubscribeWindowSize;
                        }

                        //Set subscribe ack time, if set
                        if (m_clientProps.ADSubscirbeAckTimeout != -1)
                        {
                            flowProps.AckTimerInMsecs = m_clientProps.ADSubscirbeAckTimeout;
                        }

                        //Set subscribe window threshold, if set
                        if (m_clientProps.ADSubscribeWindowThreshold != -1)
                        {
                            flowProps.AckThreshold = m_clientProps.ADSubscribeWindowThreshold;
                        }

                        // The replay start comes from the date if one is given, then from the
                        // message id, else from the beginning. The date must match
                        // yyyy-MM-dd'T'HH:mm:sszzz including the offset and is converted to UTC;
                        // ParseExact throws FormatException on any mismatch, and nothing here
                        // catches it.
                        if (wantReplay)
                        {
                            if (wantReplayFromDate != "")
                            {
                                flowProps.ReplayStartLocationEx = ReplayStartLocation.Date(DateTime.ParseExact(wantReplayFromDate, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                            }
                            else if (wantReplayFromMsgId != "")
                            {
                                flowProps.ReplayStartLocationEx = ContextFactory.Instance.CreateReplicationGroupMessageId(wantReplayFromMsgId);
                            }
                            else { //i.e. not specifying msg id or date defaults to beggining of replay
                                flowProps.ReplayStartLocationEx = ReplayStartLocation.Beginning;
                            }
                        }

                        //reconnect settings
                        if (flowReconnectAttempts != -1)
                        {
                            flowProps.MaxReconnectTries = flowReconnectAttempts;
                        }

                        if (flowReconnectIntervalInMsecs != -1)
                        {
                            flowProps.ReconnectRetryIntervalMs = flowReconnectIntervalInMsecs;
                        }
                        //perform our selector logic
                        if (selectorList.Count > 0 && selectorList[0] != "")
                        {
                            if (selectorList.Count == 1)
                            {
                                flowProps.Selector = selectorList[0];
                            }
                            else
                            {
                                flowProps.Selector = selectorList[i];
                            }
                        }

                        // The map entry is added before the flow exists, so a failing CreateFlow
                        // leaves an entry whose FlowHandle is null. StartData and StopData skip
                        // such entries.
                        m_topicsMap[dteList[i]] = f;
                        if (m_clientProps.WantPropsClone)
                            flowProps = (FlowProperties)flowProps.Clone();
                        IFlow flow;
                        // A flow on a transacted session delivers to _HandleTransactedMessageEvent
                        // and is recorded against that session. The indexer throws
                        // KeyNotFoundException if no session with that name is open.
                        if (transactedSessionName != "")
                        {
                            ClientTransactedSession s = m_transactedSessionMap[transactedSessionName];
                            flow = s.TransactedSession.CreateFlow(flowProps, dteEndpoint, topic, _HandleTransactedMessageEvent, _HandleFlowEvent);
                            m_flowTransactedSessionMap.Add(flow, s);
                        }
                        else
                            flow = m_session.CreateFlow(flowProps, dteEndpoint, topic, _HandleMessageEvent, _HandleFlowEvent);
                        f.FlowHandle = flow;
                    }
                    else
                    {
                        // Durable endpoints are searched first, then non-durable topic endpoints
                        // of the same name.
                        if (m_topicsMap.ContainsKey(dteList[i]))
                        {
                            IFlow flowHandle = m_topicsMap[dteList[i]].FlowHandle;
                            // The flow is closed first. The topic endpoint's subscription is
                            // removed afterwards only when unsubscribe is set.
                            flowHandle.Dispose();
                            //perform unsub if applicable
                            if (unsubscribe && flowHandle.GetEndpoint() is ITopicEndpoint)
                                m_session.Unsubscribe((ITopicEndpoint)flowHandle.GetEndpoint(), null);
                            m_flowTransactedSessionMap.Remove(flowHandle);
                            m_topicsMap.Remove(dteList[i]);
                        }
                        else if (m_tempTopicsMap.ContainsKey(dteList[i]))
                        {
                            IFlow flowHandle = m_tempTopicsMap[dteList[i]].FlowHandle;
                            m_flowTransactedSessionMap.Remove(flowHandle);
                            flowHandle.Dispose();
                            m_tempTopicsMap.Remove(dteList[i]);
                        }
                        else
                        {
                            // Re-enabled before throwing, because the catch below handles only
                            // OperationErrorException.
                            m_slowSubDelayEnabled = true;
                            throw new ApplicationException("Endpoint not found:" + dteList[i]);
                        }
                    }
                }
            }
            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Binds or unbinds one flow per queue name. Unlike TopicUpdate, the selector lists are not
        /// size-checked: several selectors are handed out in turn, so 3 queues with 2 selectors get
        /// selector 0, 1, 0.
        /// </summary>
        public void QueueUpdate(List<string> queueList, List<string> selectorList, bool isAdding, bool noLocal, bool wantActiveFlowIndication,
            string transactedSessionName, int flowReconnectAttempts, int flowReconnectIntervalInMsecs, bool wantReplay, string wantReplayFromDate, string wantReplayFromMsgId)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted QueueUpdate when session was null");
            }
            // Stops any slow-subscriber sleep in the receive path while the blocking binds below
            // run.
            m_slowSubDelayEnabled = false;

            try
            {
                int j = 0;
                foreach (string queueElement in queueList)
                {
                    if (isAdding) //binding
                    {
                        FlowData flowData = new FlowData(this);

                        IEndpoint queueEndpoint = ContextFactory.Instance.CreateQueue(queueElement);
                        
                        //create flow properties
                        FlowProperties flowProps = new FlowProperties();
                        flowProps.BindBlocking = true;
                        flowProps.NoLocal = noLocal;
                        flowProps.ActiveFlowInd = wantActiveFlowIndication;

                        //Set subscribe window size, if set
                        if (m_clientProps.ADSubscribeWindowSize != -1)
                        {
                            flowProps.WindowSize = m_clientProps.ADSubscribeWindowSize;
                        }

                        //Set subscribe ack time, if set
                        if (m_clientProps.ADSubscirbeAckTimeout != -1)
                        {
                            flowProps.AckTimerInMsecs = m_clientProps.ADSubscirbeAckTimeout;
                        }

                        if (wantReplay)
                        {
                            if (wantReplayFromDate != "")
                            {
                                flowProps.ReplayStartLocationEx = ReplayStartLocation.Date(DateTime.ParseExact(wantReplayFromDate, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                            }
                            else if (wantReplayFromMsgId != "")
                            {
                                flowProps.ReplayStartLocationEx = ContextFactory.Instance.CreateReplicationGroupMessageId(wantReplayFromMsgId);
                            }
                            else { //i.e. not specifying msg id or date defaults to beggining of replay
                                flowProps.ReplayStartLocationEx = ReplayStartLocation.Beginning;
                            }
                        }

                        //reconnect settings
                        if (flowReconnectAttempts != -1)
                        {
                            flowProps.MaxReconnectTries = flowReconnectAttempts;
                        }

                        if (flowReconnectIntervalInMsecs != -1)
                        {
                            flowProps.ReconnectRetryIntervalMs = flowReconnectIntervalInMsecs;
                        }

                        //Set subscribe window threshold, if set
                        if (m_clientProps.ADSubscribeWindowThreshold != -1)
                        {
                            flowProps.AckThreshold = m_clientProps.ADSubscribeWindowThreshold;
                        }

                        if (selectorList.Count > 0 && selectorList[0] != "")
                        {
                            if (selectorList.Count == 1)
                            {
                                flowProps.Selector = selectorList[0];
                            }
                            else
                            {
                                // j moves only when several selectors are in use, so it counts
                                // queues bound in this call.
                                flowProps.Selector = selectorList[(j++) % selectorList.Count];
                            }
                        }
                        // The map entry exists before CreateFlow, as in TopicUpdate, so a failed
                        // bind leaves a null FlowHandle.
                        m_queuesMap[queueElement] = flowData;
                        if (m_clientProps.WantPropsClone)
                            flowProps = (FlowProperties)flowProps.Clone();
                        IFlow flow;
                        if (transactedSessionName != "")
                        {
                            ClientTransactedSession s = m_transactedSessionMap[transactedSessionName];
                            //XA does not allow specifying here an intended replay by message ID.
                            //It also does not allow durable topic endpoints to be bound as part of an XA.
                            flow = s.TransactedSession.CreateFlow(flowProps, queueEndpoint, null, _HandleTransactedMessageEvent, _HandleFlowEvent);
                            m_flowTransactedSessionMap.Add(flow, s);
                        }
                        else
                            flow = m_session.CreateFlow(flowProps, queueEndpoint, null, _HandleMessageEvent, _HandleFlowEvent);
                        flowData.FlowHandle = flow;
                    }
                    else { //unbind
                        // Durable queues are searched before temporary ones. The flow-to-session
                        // entry is removed before dispose, so no late callback can find the
                        // session.
                        if(m_queuesMap.ContainsKey(queueElement))
                        {
                            IFlow flowHandle = m_queuesMap[queueElement].FlowHandle;
                            m_flowTransactedSessionMap.Remove(flowHandle);
                            flowHandle.Dispose();
                            m_queuesMap.Remove(queueElement);
                        }
                        else if(m_tempQueuesMap.ContainsKey(queueElement))
                        {
                            IFlow flowHandle = m_tempQueuesMap[queueElement].FlowHandle;
                            m_flowTransactedSessionMap.Remove(flowHandle);
                            flowHandle.Dispose();
                            m_tempQueuesMap.Remove(queueElement);
                        }
                        else
                        {
                            // Re-enabled before throwing, because the ApplicationException is not
                            // caught below.
                            m_slowSubDelayEnabled = true;
                            throw new ApplicationException("Endpoint not found:" + queueElement);
                        }
                    }
                }
            }
            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Creates numEndpoints temporary queues or non-durable topic endpoints, binds a flow to
        /// each, and returns their API-assigned names in creation order. The endpoint settings use
        /// -1 or null to keep API defaults, the same as EndpointProvisioning.
        /// </summary>
        public List<string> TempEndpointUpdate(bool isTopic, int numEndpoints, List<string> topicsList, 
            List<string> selectorList, int maxMsgSize,  int quota, EndpointProperties.EndpointPermission? permission, int respectTTL, 
            bool noLocal, bool wantActiveFlowIndication, EndpointProperties.EndpointDiscardBehavior? discardNotifySender, int maxMsgRedelivery, 
            string transactedSessionName, int flowReconnectAttempts, int flowReconnectIntervalInMsecs, bool wantReplay, string wantReplayFromDate, string wantReplayFromMsgId)
        {
            List<string> tempEndpoints = new List<string>();

            if (m_session == null)
            {
                throw new ApplicationException("Attempted TempEndpointUpdate when session was null");
            }
            m_slowSubDelayEnabled = false;

            try
            {
                for (int i = 0; i < numEndpoints; i++)
                {
                    FlowData flowData = new FlowData(this);

                    IEndpoint endpoint = null;
                    ISubscription topic = null;
                    string endpointName = "";
                    FlowProperties flowProps = new FlowProperties();

                    flowProps.BindBlocking = true;
                    flowProps.NoLocal = noLocal;
                    flowProps.ActiveFlowInd = wantActiveFlowIndication;
                    
                    //Set subscribe window size, if set
                    if (m_clientProps.ADSubscribeWindowSize != -1)
                    {
                        flowProps.WindowSize = m_clientProps.ADSubscribeWindowSize;
                    }

                    //Set subscribe ack time, if set
                    if (m_clientProps.ADSubscirbeAckTimeout != -1)
                    {
                        flowProps.AckTimerInMsecs = m_clientProps.ADSubscirbeAckTimeout;
                    }

                    //Set subscribe window threshold, if set
                    if (m_clientProps.ADSubscribeWindowThreshold != -1)
                    {
                        flowProps.AckThreshold = m_clientProps.ADSubscribeWindowThreshold;
                    }

                    if (wantReplay)
                    {
                        if (wantReplayFromDate != "")
                        {
                            flowProps.ReplayStartLocationEx = ReplayStartLocation.Date(DateTime.ParseExact(wantReplayFromDate, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                        }
                        else if (wantReplayFromMsgId != "")
                        {
                            flowProps.ReplayStartLocationEx = ContextFactory.Instance.CreateReplicationGroupMessageId(wantReplayFromMsgId);
                        }
                        else
                        {//i.e. not specifying msg id or date defaults to beggining of replay
                            flowProps.ReplayStartLocationEx = ReplayStartLocation.Beginning;
                        }
                    }

                    //reconnect settings
                    if (flowReconnectAttempts != -1)
                    {
                        flowProps.MaxReconnectTries = flowReconnectAttempts;
                    }

                    if (flowReconnectIntervalInMsecs != -1)
                    {
                        flowProps.ReconnectRetryIntervalMs = flowReconnectIntervalInMsecs;
                    }
                    //perform our selector logic
                    if (selectorList.Count > 0 && selectorList[0] != "")
                    {
                        if (selectorList.Count == 1)
                        {
                            flowProps.Selector = selectorList[0];
                        }
                        else
                        {
                            // Selectors are used in turn by endpoint index; with 2 selectors and 3
                            // endpoints, endpoint 2 gets selector 0.
                            flowProps.Selector = selectorList[i % selectorList.Count];
                        }
                    }


                    //create the end point object to give to the API
                    if (isTopic)
                    {
                        // Create a temporary topic
                        if (topicsList == null || topicsList.Count == 0)
                            topic = m_session.CreateTemporaryTopic();
                        else {
                            // topic subscription to be subscribed automatically
                            topic = ContextFactory.Instance.CreateTopic(topicsList[i % topicsList.Count]);
                        }

                        // Create a non-durable topic endpoint
                        endpoint = m_session.CreateNonDurableTopicEndpoint();
                    }
                    else
                    {
                        // A temporary queue needs no topic, so the topic stays null for queues.
                        endpoint = m_session.CreateTemporaryQueue();
                    }

                    EndpointProperties endpointProps = new EndpointProperties();

                    if (maxMsgSize != -1)
                    {
                        endpointProps.MaxMsgSize = maxMsgSize;
                    }

                    if (quota != -1)
                    {
                        endpointProps.Quota = quota;
                    }

                    if (permission != null)
                    {
                        endpointProps.Permission = permission;
                    }

                    // respectTTL is tri-state: 0 turns it off, 1 turns it on, and any other value
                    // keeps the default.
                    if (respectTTL == 0)
                    {
                        endpointProps.RespectsMsgTTL = false;
                    }
                    else if (respectTTL == 1)
                    {
                        endpointProps.RespectsMsgTTL = true;
                    }

                    if (discardNotifySender != null)
                    {
                        endpointProps.DiscardBehavior = discardNotifySender;
                    }

                    if (maxMsgRedelivery != -1)
                    {
                        endpointProps.MaxMsgRedelivery = maxMsgRedelivery;
                    }

                    if (m_clientProps.WantPropsClone)
                    {
                        flowProps = (FlowProperties)flowProps.Clone();
                        endpointProps = (EndpointProperties)endpointProps.Clone();
                    }
                    IFlow flow;
                    if (transactedSessionName != "")
                    {
                        ClientTransactedSession s = m_transactedSessionMap[transactedSessionName];
                        flow = s.TransactedSession.CreateFlow(flowProps, endpoint, topic, _HandleTransactedMessageEvent, _HandleFlowEvent, endpointProps);
                        m_flowTransactedSessionMap.Add(flow, s);
                    }
                    else
                        flow = m_session.CreateFlow(flowProps, endpoint, topic, _HandleMessageEvent, _HandleFlowEvent, endpointProps);
                    flowData.FlowHandle = flow;

                    // A FlowActive or FlowInactive event during CreateFlow can already have added
                    // an entry through _GetFlowStatus. In that case ContainsKey keeps that entry,
                    // which holds the same flow and the status already recorded.
                    if (isTopic)
                    {
                        //in the event of auto-generating endpoint names, we need to parse
                        //the properties back out of the endpoint
                        endpointName = flow.GetEndpoint().Name;
                        if (!m_tempTopicsMap.ContainsKey(endpointName))
                        {
                            m_tempTopicsMap[endpointName] = flowData;
                        }
                    }
                    else
                    {
                        // Temporary queues are keyed by their encoded destination name, the same
                        // key that _GetFlowStatus and MapTopics use.
                        endpointName = Helper.Destination.GetEncodedName(flow.GetDestination());
                        if (!m_tempQueuesMap.ContainsKey(endpointName))
                        {
                            m_tempQueuesMap[endpointName] = flowData;
                        }
                    }
                    // The name is returned even when an entry already existed.
                    tempEndpoints.Add(endpointName);
                }
            }
            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }
            m_slowSubDelayEnabled = true;
            return tempEndpoints;
        }
        /// <summary>
        /// Returns the status that flow events have recorded for a named endpoint. An unknown name
        /// throws KeyNotFoundException, and an unknown endpoint type logs a warning and returns
        /// null.
        /// </summary>
        public FlowStatus GetFlowStatus(string epName, EndpointType epType)
        {
            FlowStatus status = null;
            switch (epType)
            {
                case EndpointType.DTE:
                    status = m_topicsMap[epName].FlowStatus;
                    break;
                case EndpointType.TTE:
                    status = m_tempTopicsMap[epName].FlowStatus;
                    break;
                case EndpointType.DQE:
                    status = m_queuesMap[epName].FlowStatus;
                    break;
                case EndpointType.TQE:
                    status = m_tempQueuesMap[epName].FlowStatus;
                    break;
                default:
                    logger.Warn("CLIENT " + IdStr + "GetFlowStatus: unknown epType: " + epType.ToString());
                    break;
            }
            return status;
        }
        /// <summary>
        /// Sends one cache request per topic expression, each under the current m_requestId. In
        /// blocking mode the result is counted right away as a RESPONSE; otherwise
        /// _HandleCacheRequestEvent counts it when it arrives. A sequence range is used when either
        /// bound is not -1.
        /// </summary>
        public void CacheRequest(List<string> topicList, bool subscribe, CacheLiveDataAction liveDataAction, bool waitForConfirm, long minSeq, long maxSeq)
        {
            if (m_cacheSession == null)
            {
                throw new ApplicationException("Attempted CacheRequest when cacheSession was null");
            }

            foreach (string topicExpr in topicList)
            {
                TopicProperties topicProps;
                string demuxId;
                int subscribeFlags;

                // The demux id and flags parsed from the expression are not used for cache
                // requests.
                _BuildTopicFromExpression(topicExpr, out topicProps, out demuxId, out subscribeFlags);
                ITopic topic = ContextFactory.Instance.CreateTopic(topicProps);

                // Counted before sending, so a request that fails is still counted as sent.
                m_stats.IncStat(PerfStats.StatType.NumCacheReqSent);
                ReturnCode returnCode = ReturnCode.TALVOVIO_OK;
                SDKErrorSubcode subCode = SDKErrorSubcode.OK;
                if (waitForConfirm)
                {
                    try
                    {
                        if (minSeq != -1 || maxSeq != -1)
                            returnCode = m_cacheSession.SendCacheRequest(m_requestId, topic, subscribe, liveDataAction, minSeq, maxSeq);
                        else
                            returnCode = m_cacheSession.SendCacheRequest(m_requestId, topic, subscribe, liveDataAction);
                        // A non-OK return without an exception takes its subcode from the API's
                        // last error info.
                        if (returnCode != ReturnCode.TALVOVIO_OK)
                            subCode = ContextFactory.Instance.GetLastSDKErrorInfo().SubCode;
                    }
                    catch (OperationErrorException ex)
                    {
                        LastErrorResponse = ex.ErrorInfo;
                        returnCode = ex.ReturnCode;
                        subCode = ex.ErrorInfo.SubCode;
                        if (logger.IsInfoEnabled) logger.Info("CLIENT " + IdStr + ": OperationErrorException during cache request:  " +
                            "RC: " + returnCode.ToString() +
                            " SC: " + subCode.ToString() +
                            " ErrorInfo: " + ex.ErrorInfo.ErrorStr);
                        // In this blocking path the exception is rethrown without being counted as
                        // a response, and the remaining topics are not sent.
                        throw;
                    }
                    _ProcessCacheRequestEvent(CacheRequestEvent.RESPONSE, m_requestId, returnCode, subCode);
                }
                else
                {
                    try
                    {
                        if (minSeq != -1 || maxSeq != -1)
                            returnCode = m_cacheSession.SendCacheRequest(m_requestId, topic, subscribe, liveDataAction,
                                        _HandleCacheRequestEvent, minSeq, maxSeq);
                        else
                            m_cacheSession.SendCacheRequest(m_requestId, topic, subscribe, liveDataAction,
                                        _HandleCacheRequestEvent);
                    }
                    catch (OperationErrorException ex)
                    {
                        LastErrorResponse = ex.ErrorInfo;
                        returnCode = ex.ReturnCode;
                        subCode = ex.ErrorInfo.SubCode;
                        // In the non-blocking path, a failure to send is counted as a response
                        // before it is rethrown.
                        _ProcessCacheRequestEvent(CacheRequestEvent.RESPONSE, m_requestId, returnCode, subCode);
                        throw;
                    }
                }
                // Reached only when no exception was thrown, so each id is used for exactly one
                // request that was sent.
                m_requestId++;
            }
        }
        /// <summary>
        /// Needs the cache session that the constructor creates only when a cache name is
        /// configured.
        /// </summary>
        public void CancelCacheRequests()
        {
            m_cacheSession.CancelCacheRequests();
        }
        /// <summary>
        /// Closes every flow in all four endpoint maps and empties them. Closing flows inside each
        /// loop and clearing after it avoids changing a dictionary during enumeration, which would
        /// throw InvalidOperationException.
        /// </summary>
        public void ClearSubscriptionMemory()
        {
            // Stops any slow-subscriber sleep in the receive path while the flows close.
            m_slowSubDelayEnabled = false;
            
            //unbind topics
            foreach (string key in m_topicsMap.Keys)
            {
                m_topicsMap[key].FlowHandle.Dispose();
            }
            m_topicsMap.Clear();

            //unbind queues
            foreach (string key in m_queuesMap.Keys)
            {
                m_queuesMap[key].FlowHandle.Dispose();
            }
            m_queuesMap.Clear();

            //unbind temp topics
            foreach (string key in m_tempTopicsMap.Keys)
            {
                m_tempTopicsMap[key].FlowHandle.Dispose();
            }
            m_tempTopicsMap.Clear();

            //unbind temp queues
            foreach (string key in m_tempQueuesMap.Keys)
            {
                m_tempQueuesMap[key].FlowHandle.Dispose();
            }
            m_tempQueuesMap.Clear();
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Creates or removes durable queues or topic endpoints by name, waiting for confirmation
        /// each time. The ignore flags make adding an existing endpoint, or removing a missing one,
        /// succeed, so repeated runs need no cleanup. The endpoint settings are used only when
        /// adding.
        /// </summary>
        public void EndpointProvisioning(List<string> endpointList,
                                        bool isTopic, bool isAdding, EndpointProperties.EndpointAccessType? accessType,
		                                int maxMsgSize, int quota, EndpointProperties.EndpointPermission? permission, int respectTTL,
		                                EndpointProperties.EndpointDiscardBehavior? discardNotifySender,
		                                int maxMsgRedelivery)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted EndpointProvisioning when session was null");
            }
            // Stops any slow-subscriber sleep in the receive path while provisioning blocks.
            m_slowSubDelayEnabled = false;

            try
            {
                for (int i = 0; i < endpointList.Count; i++)
                {
                    IEndpoint queueEndpoint = null;

                    if (isTopic)
                    {
                        queueEndpoint = ContextFactory.Instance.CreateDurableTopicEndpointEx(endpointList[i]);
                    }
                    else
                    {
                        queueEndpoint = ContextFactory.Instance.CreateQueue(endpointList[i]);
                    }

                    if (isAdding)
                    {
                        EndpointProperties endpointProps = new EndpointProperties();
                        // Each setting is written only when given: null or -1 keeps the API
                        // default, and respectTTL uses 0 for off and 1 for on.
                        if (accessType != null)
                        {
                            endpointProps.AccessType = accessType;
                        }

                        if (maxMsgSize != -1)
                        {
                            endpointProps.MaxMsgSize = maxMsgSize;
                        }

                        if (quota != -1)
                        {
                            endpointProps.Quota = quota;
                        }

                        if (permission != null)
                        {
                            endpointProps.Permission = permission;
                        }

                        if (respectTTL == 0)
                        {
                            endpointProps.RespectsMsgTTL = false;
                        }
                        else if (respectTTL == 1)
                        {
                            endpointProps.RespectsMsgTTL = true;
                        }

                        if (discardNotifySender != null)
                        {
                            endpointProps.DiscardBehavior = discardNotifySender;
                        }

                        if (maxMsgRedelivery != -1)
                        {
                            endpointProps.MaxMsgRedelivery = maxMsgRedelivery;
                        }
                        if (m_clientProps.WantPropsClone)
                        {
                            m_session.Provision(queueEndpoint, (EndpointProperties)endpointProps.Clone(), ProvisionFlag.WaitForConfirm | ProvisionFlag.IgnoreErrorIfEndpointAlreadyExists, null);
                        }
                        else
                        {
                            m_session.Provision(queueEndpoint, endpointProps, ProvisionFlag.WaitForConfirm | ProvisionFlag.IgnoreErrorIfEndpointAlreadyExists, null);
                        }
                    }
                    else
                    {
                        m_session.Deprovision(queueEndpoint, ProvisionFlag.WaitForConfirm | ProvisionFlag.IgnoreErrorIfEndpointDoesNotExist, null);
                    }
                }
            }
            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Closes and forgets all temporary queue and temporary topic endpoint flows, leaving
        /// durable ones bound. The dictionaries are cleared after each loop so nothing changes
        /// during enumeration.
        /// </summary>
        public void UnbindAllTempEndpoints()
        {
            //NOTE: might want to optimize this, since no userful information returned by api
            //on "unbind". Only usage currently is retreiving subscription status, which by this
            //point should have already been done.
            m_slowSubDelayEnabled = false;

            //unbind temp queues
            foreach (string key in m_tempQueuesMap.Keys)
            {
                m_tempQueuesMap[key].FlowHandle.Dispose();
            }
            m_tempQueuesMap.Clear();
            //unbind temp topics
            foreach (string key in m_tempTopicsMap.Keys)
            {
                m_tempTopicsMap[key].FlowHandle.Dispose();
            }
            m_tempTopicsMap.Clear();
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Adds or removes topic subscriptions on a queue. A plain topic is added at session level
        /// on the queue endpoint and needs no flow. A topic with a demux id needs a bound flow for
        /// that queue in either queue map and subscribes through that flow with a dispatch target.
        /// </summary>
        public void MapTopics(string queueName, List<string> topicsList, bool isAdding)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted MapTopics when session was null");
            }
            // Stops any slow-subscriber sleep in the receive path while the subscribe calls block.
            m_slowSubDelayEnabled = false;

            try
            {
                int i = 0;

                //outside loop
                IEndpoint queueEndpoint = Helper.Destination.QueueFromEncodedName(queueName);
                IFlow queueFlow = null;
                if (m_queuesMap.ContainsKey(queueName))
                {
                    queueFlow = m_queuesMap[queueName].FlowHandle;
                }
                else if (m_tempQueuesMap.ContainsKey(queueName))
                {
                    queueFlow = m_tempQueuesMap[queueName].FlowHandle;
                }

                //do logic
                foreach (string key in topicsList)
                {
                    TopicProperties topicProps = null;
                    string demuxId = "";
                    int subscribeFlags = 0;

                    _BuildTopicFromExpression(key, out topicProps, out demuxId, out subscribeFlags);

                    ITopic topicSub = ContextFactory.Instance.CreateTopic(topicProps);

                    // Only the last topic waits for confirmation, as in SubscriptionUpdate.
                    if (i == topicsList.Count - 1)
                        subscribeFlags |= SubscribeFlag.WaitForConfirm;

                    if (demuxId != "") //If consumer application dispatch / dispatch one-one is being used
                    {
                        if (queueFlow == null)
                        {
                            throw new ApplicationException("Endpoint not found:" + queueEndpoint);
                        }

                        //When we try to send different topics to the same dispatch handler, the API will throw a
                        //"already bound" error. Therefore we need to see if the dispatch handler exists already
                        if (m_demuxIdToDataMap.ContainsKey(demuxId) == false || m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name) == null)
                        {
                            m_demuxIdToDataMap[demuxId] = new DemuxData();
                            m_demuxIdToDataMap[demuxId].Client = this;
                            m_demuxIdToDataMap[demuxId].DemuxId = demuxId;
                            IDispatchTarget dispatchTarget = m_session.CreateDispatchTarget(topicSub, m_demuxIdToDataMap[demuxId].HandleMessageEvent);
                            m_demuxIdToDataMap[demuxId].SetDispatchTarget(topicSub.Name, dispatchTarget);
                        }

                        if (isAdding)
                            queueFlow.Subscribe(m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name), subscribeFlags, null);
                        else
                            queueFlow.Unsubscribe(m_demuxIdToDataMap[demuxId].GetDispatchTarget(topicSub.Name), subscribeFlags, null);
                    }
                    else //ONLY subscribe
                    {
                        if (isAdding)
                            m_session.Subscribe(queueEndpoint, topicSub, subscribeFlags, null);
                        else
                            m_session.Unsubscribe(queueEndpoint, topicSub, subscribeFlags, null);
                    }
                    i++;
                }
            }

            catch (OperationErrorException e) {
                m_slowSubDelayEnabled = true; // Allow flow events to finish
                LastErrorResponse = e.ErrorInfo;
                throw;
            }
            m_slowSubDelayEnabled = true;
        }
        /// <summary>
        /// Reads one API counter through the TX_STAT_OFFSET split. Both dictionaries are fetched on
        /// every call, and an id that is missing from the chosen dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        public long GetSdkStat(int stat)
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted GetSdkStat when session was null");
            }
            IDictionary<Stats_Tx, long> txStats = m_session.GetTxStats();
            IDictionary<Stats_Rx, long> rxStats = m_session.GetRxStats();
            long retStat = 0;
            if (stat >= TX_STAT_OFFSET)
            {
                retStat = txStats[(Stats_Tx)(stat - TX_STAT_OFFSET)];
            }
            else
            {
                retStat = rxStats[(Stats_Rx)stat];
            }
            return retStat;
        }
        /// <summary>
        /// Clears the API counters, the main stats, the closed transacted stats and each open
        /// session's stats. m_rxStats needs no reset because RxStats rebuilds it on every read.
        /// </summary>
        public void ResetStats()
        {
            if (m_session == null)
            {
                throw new ApplicationException("Attempted ResetStats when session was null");
            }
            m_session.ClearStats();
            m_stats.ResetStats();
            m_xaStats.ResetStats();
            foreach (KeyValuePair<string, ClientTransactedSession> pair in m_transactedSessionMap)
            {
                pair.Value.RxPerfStats.ResetStats();
            }
        }
        /// <summary>
        /// Does nothing when already connected. m_isConnected becomes true only after the connect,
        /// the optional subscriber flow and the optional rename all succeed, so a failed attempt
        /// can simply be retried.
        /// </summary>
        public void Connect()
        {
            if (IsConnected)
                return;

            if (m_session == null)
            {
                throw new ApplicationException("Attempted Connect when session was null");
            }
            try
            {
                m_clientState = ClientStateType.Connecting;
                m_session.Connect();
                // When the broker supports both XPE publishing and guaranteed messaging, a
                // non-blocking flow is bound to this session's subscriber endpoint so its flow
                // events reach _HandleFlowEvent.
                if (m_session.IsCapable(CapabilityType.XpePublish) && m_session.IsCapable(CapabilityType.GuaranteedMessaging))
                {
                    // Create FLOW to subscriber temporary endpoint
                    // NOTE: API is always subscribed so delivers FlowEvents to this callback
                    //       Note that this could also be used to deliver app messages but not performed for sdkperf

                    // Create temporary endpoint
                    IEndpoint endpoint = ContextFactory.Instance.CreateSubscriberEndpoint(m_session);
                    FlowProperties flowProps = new FlowProperties();
                    flowProps.BindBlocking = false;
                    if (m_clientProps.ADSubscribeWindowSize != -1)
                    {
                        flowProps.WindowSize = m_clientProps.ADSubscribeWindowSize;
                    }
                    if (m_clientProps.ADSubscirbeAckTimeout != -1)
                    {
                        flowProps.AckTimerInMsecs = m_clientProps.ADSubscirbeAckTimeout;
                    }
                    if (m_clientProps.ADSubscribeWindowThreshold != -1)
                    {
                        flowProps.AckThreshold = m_clientProps.ADSubscribeWindowThreshold;
                    }
                    if (m_clientProps.WantPropsClone)
                        flowProps = (FlowProperties)flowProps.Clone();
                    // The returned flow is not stored in any map, so StartData, StopData and the
                    // unbind methods never touch it.
                    m_session.CreateFlow(flowProps, endpoint, null, _HandleMessageEvent, _HandleFlowEvent);
                }
            }
            catch (OperationErrorException e)
            {
                LastErrorResponse = e.ErrorInfo;
                throw;
            }

            // With WantChangeClientName, the client name is applied after connecting instead of in
            // the session properties (see _PopulateSessionProperties).
            if (m_clientProps.ClientNamePrefix != "" && m_clientProps.WantChangeClientName)
            {
                m_session.ModifyProperty(SessionProperties.PROPERTY.CLIENT_NAME, m_clientProps.GenerateClientName(Id));
            }
            m_isConnected = true;
        }
        /// <summary>
        /// Does nothing when not connected. After disconnecting, only temporary endpoint flows are
        /// closed and forgotten; durable topic and queue flows stay in their maps.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected)
                return;

            if (m_session == null)
            {
                throw new ApplicationException("Attempted Disconnect when session was null");
            }
            m_session.Disconnect();
            m_isConnected = false;
            m_clientState = ClientStateType.Disconnected;
            //DestroySession resources
            //unbind temp topics
            foreach (string key in m_tempTopicsMap.Keys)
            {
                m_tempTopicsMap[key].FlowHandle.Dispose();
            }
            m_tempTopicsMap.Clear();
            //unbind temp queues
            foreach (string key in m_tempQueuesMap.Keys)
            {
                m_tempQueuesMap[key].FlowHandle.Dispose();
            }
            m_tempQueuesMap.Clear();
        }

        /// <summary>
        /// Reflects only this class's own flag, not the API's view of the connection.
        /// </summary>
        public bool IsConnected { get { return m_isConnected; } }  // Note API is also supplying its own connected status from Sending Enabled

        /// <summary>
        /// Opens a browser on a queue by name. Messages it returns can be passed to
        /// HandleBrowsedMessage to run through the same receive checks as subscribed ones.
        /// </summary>
        public IBrowser CreateBrowser(string queue, BrowserProperties browserProps)
        {
            IEndpoint queueEndpoint = ContextFactory.Instance.CreateQueue(queue);
            return m_session.CreateBrowser(queueEndpoint, browserProps);
        }
        /// <summary>
        /// Counts into the main stats and reuses m_rxToolData, as the main receive callback does.
        /// The message is not disposed here.
        /// </summary>
        public void HandleBrowsedMessage(IMessage msg)
        {
            _ProcessMessage(msg, m_stats, m_rxToolData);
        }
        /// <summary>
        /// Starts every flow that has a handle, across all four endpoint maps. Entries whose flow
        /// creation failed have a null handle and are skipped.
        /// </summary>
        public void StartData()
        {
            //start topics
            foreach (string key in m_topicsMap.Keys)
            {
                if (m_topicsMap[key].FlowHandle != null)
                {
                    m_topicsMap[key].FlowHandle.Start();
                }
            }
            //start queues
            foreach (string key in m_queuesMap.Keys)
            {
                if (m_queuesMap[key].FlowHandle != null)
                {
                    m_queuesMap[key].FlowHandle.Start();
                }
            }
            //Start temp topics
            foreach (string key in m_tempTopicsMap.Keys)
            {
                if (m_tempTopicsMap[key].FlowHandle != null)
                {
                    m_tempTopicsMap[key].FlowHandle.Start();
                }
            }
            //start temp queues
            foreach (string key in m_tempQueuesMap.Keys)
            {
                if (m_tempQueuesMap[key].FlowHandle != null)
                {
                    m_tempQueuesMap[key].FlowHandle.Start();
                }
            }
        }
        /// <summary>
        /// Stops every flow that has a handle, across all four endpoint maps, in the same order as
        /// StartData.
        /// </summary>
        public void StopData()
        {
            //stop topics
            foreach (string key in m_topicsMap.Keys)
            {
                if (m_topicsMap[key].FlowHandle != null)
                {
                    m_topicsMap[key].FlowHandle.Stop();
                }
            }
            //stop queues
            foreach (string key in m_queuesMap.Keys)
            {
                if (m_queuesMap[key].FlowHandle != null)
                {
                    m_queuesMap[key].FlowHandle.Stop();
                }
            }
            //stop temp topics
            foreach (string key in m_tempTopicsMap.Keys)
            {
                if (m_tempTopicsMap[key].FlowHandle != null)
                {
                    m_tempTopicsMap[key].FlowHandle.Stop();
                }
            }
            //stop temp queues
            foreach (string key in m_tempQueuesMap.Keys)
            {
                if (m_tempQueuesMap[key].FlowHandle != null)
                {
                    m_tempQueuesMap[key].FlowHandle.Stop();
                }
            }
        }
        /// <summary>
        /// Resets the producer's reusable message, and each message in its send vector if one
        /// exists, so nothing from the last send carries over. A null element in the vector throws.
        /// </summary>
        public void ResetMsg(int producerIndex)
        {
            m_pubMsgsList[producerIndex].Reset();
            IMessage[] vect = m_sendVectList[producerIndex];
            if (vect != null) {
                foreach (IMessage msg in vect) {
                    if (msg == null) {
                        throw new ApplicationException("Attempted ResetMsg when msg was null");
                    }
                    msg.Reset();
                }
            }
        }
        /// <summary>
        /// Fills outgoing tool data. The message id is msgNum plus the order offset, so msgNum 5
        /// with offset 1000 gives 1005. The stream id is the stream offset plus the client id when
        /// that offset is not negative, so offset 10 for client 3 gives 13.
        /// </summary>
        public void UpdateToolData(MsgProperties msg, long msgNum, long latTimestamp)
        {
            if (logger.IsDebugEnabled) { logger.Debug("CLIENT " + IdStr + ": update tool data for msg num: " + msgNum); }

            if (m_txStatsProps.WantOrderMemory || m_txStatsProps.WantOrderCheck)
            {
                msg.ToolData.MsgId = msgNum + m_pubProps.OrderOffset;
                if (m_pubProps.StreamIdOffset >= 0) {
                    msg.ToolData.StreamId = m_pubProps.StreamIdOffset + m_clientId;
                }
            }

            if (m_txStatsProps.WantLatency)
            {
                //set tool data properties
                msg.ToolData.Latency = latTimestamp;
            }

            if (m_txStatsProps.WantPayloadCheck)
            {
                //don't add crc if didn't send payloads
                int crcVal;
                
                // The XML payload CRC covers the whole payload.
                if (msg.XmlPayload != null)
                {
                    crcVal = Crc32.GetCrc32(msg.XmlPayload);
                    msg.ToolData.CrcXmlPayload = crcVal;
                }

                if (msg.Attachment != null) //we don't need to also check for toolData as its populated first always if exists
                {
                    int offset = 0;

                    //figure out offset during CRC check, reserve space for tool data
                    if (!m_wantUserPropToolData) //Not usign a Structured Data Type map for users info, we stuff in binary attachment
                    {
                        msg.ToolData.CrcBinAttach = MsgProperties.CRC_PLACEHOLDER;
                        offset = msg.ToolData.EncodedSize;
                    }

                    crcVal = 0;
                    //calculate the CRC
                    if (offset < msg.Attachment.Length)
                    {
                        crcVal = Crc32.GetCrc32(msg.Attachment, offset);
                    }
                    else
                    {
                        logger.Error("CLIENT " + IdStr + ": On msg " + msgNum + " crc skipped due to binary attachment too small: " + msg.Attachment.Length);
                    }
                    msg.ToolData.CrcBinAttach = crcVal;
                }
            }
        }

        /// <summary>
        /// Fills in the send time if the caller has not, then writes any tool data into the
        /// attachment. PublishMsg calls this before _BuildMsg, which then copies the updated
        /// attachment onto the message.
        /// </summary>
        public void SetToolDataAsAttachment(MsgProperties msgProps)
        {
            if (m_txStatsProps.WantLatency)
            {
                //If client level Latency wasn't set before, set it now
                if (msgProps.ToolData.Latency == 0)
                {
                    msgProps.ToolData.Latency = HighResolutionCounter.GetTickCount();
                }
            }

            //If we have populated tool data onto the client, we need to write it to the message
            if (msgProps.ToolData.HasData())
            {
                msgProps.UpdateAttachmentForToolData();
            }
        }

        /// <summary>
        /// Writes the tool data as typed user properties instead of an attachment prefix. Nothing
        /// is written when there is no tool data, and that includes the partition key, which this
        /// mode writes only here.
        /// </summary>
        public void SetToolDataAsProperties(MsgProperties msgProps, IMessage msg)
        {
            //If we have populated tool data onto the client, we need to write it to the message
            if (msgProps.ToolData.HasData())
            {
                // Need to set the tool data properties to the message map
                IMapContainer map = msg.CreateUserPropertyMap();
                if (m_txStatsProps.WantPayloadCheck)
                {
                    if (msgProps.ToolData.HasCrcXmlPayload())
                    {
                        map.AddInt32(ToolData.PROP_CRC_XML_PAYLOAD, msgProps.ToolData.CrcXmlPayload);
                    }
                    if (msgProps.ToolData.HasCrcBinAttach())
                    {
                        map.AddInt32(ToolData.PROP_CRC_BIN_ATTACH, msgProps.ToolData.CrcBinAttach);
                    }
                }

                // Order memory needs both the stream id and the message id, while order check
                // alone needs only the message id.
                if (m_txStatsProps.WantOrderMemory)
                {
                    map.AddInt32(ToolData.PROP_STREAM_ID, msgProps.ToolData.StreamId);
                    map.AddInt64(ToolData.PROP_MESSAGE_ID, msgProps.ToolData.MsgId);
                }
                else if (m_txStatsProps.WantOrderCheck)
                {
                    map.AddInt64(ToolData.PROP_MESSAGE_ID, msgProps.ToolData.MsgId);
                }

                if (m_txStatsProps.WantLatency)
                {
                    //If client level Latency wasn't set before, set it now
                    if (msgProps.ToolData.Latency == 0)
                    {
                        msgProps.ToolData.Latency = HighResolutionCounter.GetTickCount();
                    }
                    map.AddInt64(ToolData.PROP_LATENCY, msgProps.ToolData.Latency);
                }
                if (msgProps.ToolData.Republished)
                {
                    map.AddBool(ToolData.PROP_REPUBLISHED, msgProps.ToolData.Republished);
                }
                if (msgProps.PartitionKey != null)
                {
                    map.AddString("JMSXGroupID", msgProps.PartitionKey);
                }
                // Closes the map after the last entry is added.
                map.Close();
            }
        }

        /// <summary>
        /// Reads tool data back from user properties. A bit mask holds the values still wanted.
        /// Each matched key clears its bit with XOR, so a repeated key after the first is treated
        /// as unknown. With latency and order check, the mask starts as LATENCY | MSG_ID |
        /// REPUBLISHED.
        /// </summary>
        public void ReadToolDataFromProperties(IMessage recvMsg, PerfStats perfStats, ToolData toolData)
        {
            int reqVals = 0;
            if (m_rxStatsProps.WantPayloadCheck)
            {
                //we read from different locations, so need as int16 mask of bits checked
                reqVals |= ToolData.TOOLDATA_BIT_CRC_XMLBODY | ToolData.TOOLDATA_BIT_CRC_BINATTACH;
            }
            if (m_rxStatsProps.WantOrderMemory)
            {
                reqVals |= ToolData.TOOLDATA_BIT_STREAM_ID | ToolData.TOOLDATA_BIT_MSG_ID;
            }
            else if (m_rxStatsProps.WantOrderCheck)
            {
                reqVals |= ToolData.TOOLDATA_BIT_MSG_ID;
            }

            if (m_rxStatsProps.WantLatency)
            {
                reqVals |= ToolData.TOOLDATA_BIT_LATENCY;
            }
            //Always relevant
            reqVals |= ToolData.TOOLDATA_BIT_REPUBLISHED;

            toolData.Clear();

            //read in user properties
            IMapContainer map = recvMsg.UserPropertyMap;
            while (map.HasNext())
            {
                KeyValuePair<string, ISDTField> fieldItem = map.GetNext();
                // Keys longer than any tool-data name are skipped before the string comparisons.
                if (fieldItem.Key.Length > ToolData.PROP_MAX_LENGTH)
                {
                    if (logger.IsDebugEnabled) { logger.Debug("CLIENT " + IdStr + ": Unrecognized user property '{0}' while reading tool data", fieldItem.Key); }
                    continue;
                }

                if ((reqVals & ToolData.TOOLDATA_BIT_LATENCY) != 0 && fieldItem.Key == ToolData.PROP_LATENCY)
                {
                    // The latency cast is outside any try, so a wrongly typed latency property
                    // propagates to _ProcessMessage, which rethrows.
                    toolData.Latency = (Int64)fieldItem.Value.Value;
                    reqVals ^= ToolData.TOOLDATA_BIT_LATENCY;
                    continue;
                }

                try
                {
                    if ((reqVals & ToolData.TOOLDATA_BIT_CRC_XMLBODY) != 0 && fieldItem.Key == ToolData.PROP_CRC_XML_PAYLOAD)
                    {
                        toolData.CrcXmlPayload = (Int32)fieldItem.Value.Value;
                        reqVals ^= ToolData.TOOLDATA_BIT_CRC_XMLBODY;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // A CRC property of the wrong type counts as a CRC failure, while a bad id or
                    // republished property is only logged.
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcFail);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcXmlPayloadFail);
                    logger.Info("CLIENT " + IdStr + " cannot read xml payload property. CRC failure will be reported.", e);
                }

                try
                {
                    if ((reqVals & ToolData.TOOLDATA_BIT_CRC_BINATTACH) != 0 && fieldItem.Key == ToolData.PROP_CRC_BIN_ATTACH)
                    {
                        toolData.CrcBinAttach = (Int32)fieldItem.Value.Value;
                        reqVals ^= ToolData.TOOLDATA_BIT_CRC_BINATTACH;
                        continue;
                    }
                }
                catch(Exception e)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcFail);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcBinAttachFail);
                    logger.Info("CLIENT " + IdStr + " cannot read binary payload property. CRC failure will be reported.", e);
                }

                try
                {
                    if ((reqVals & ToolData.TOOLDATA_BIT_MSG_ID) != 0 && fieldItem.Key == ToolData.PROP_MESSAGE_ID)
                    {
                        toolData.MsgId = (Int64)fieldItem.Value.Value;
                        reqVals ^= ToolData.TOOLDATA_BIT_MSG_ID;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    logger.Info("CLIENT " + IdStr + " cannot read message Id property: ", e);
                }

                try
                {
                    if ((reqVals & ToolData.TOOLDATA_BIT_STREAM_ID) != 0 && fieldItem.Key == ToolData.PROP_STREAM_ID)
                    {
                        toolData.StreamId = (Int32)fieldItem.Value.Value;
                        reqVals ^= ToolData.TOOLDATA_BIT_STREAM_ID;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    logger.Info("CLIENT " + IdStr + " cannot read stream Id property: ", e);
                }

                try
                {
                    if ((reqVals & ToolData.TOOLDATA_BIT_REPUBLISHED) != 0 && fieldItem.Key == ToolData.PROP_REPUBLISHED)
                    {
                        // The presence of the property is enough to mark the message republished;
                        // its value is not read.
                        toolData.Republished = true;
                        reqVals ^= ToolData.TOOLDATA_BIT_REPUBLISHED;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    logger.Info("CLIENT " + IdStr + " cannot read bit republished property: ", e);
                }

                if (logger.IsDebugEnabled) { logger.Debug("CLIENT " + IdStr + ": Unrecognized user property '{0}' while reading tool data", fieldItem.Key); }
            }
            map.Close();
        }

        /// <summary>
        /// Prepares publishing for one producer. It stores the publish settings, resets ack
        /// tracking to the order offset, rebuilds that producer's send vector when SendMultiple is
        /// above 0, and picks the transacted session to publish on ("" means the main session).
        /// </summary>
        public void UpdatePublishProps(PublishProperties pubProps, int producerIndex, string transactedSessionName)
        {
            m_pubProps = pubProps;
            m_pubWantToolData = m_txStatsProps.WantToolData;
            LastAckedMsgId = m_pubProps.OrderOffset;
            if (pubProps.SendMultiple > 0)
            {
                // Per client vector send support, per producer so no need to lock 
                IMessage[] newVect = m_sendVectList[producerIndex];
                // The old vector's messages are disposed before being replaced, so each call
                // leaves exactly one vector per producer.
                if (newVect != null) {
                    foreach (IMessage msg in newVect) {
                        msg.Dispose();
                    }
                }
                newVect = new IMessage[pubProps.SendMultiple];
                for (int i=0; i<pubProps.SendMultiple; i++) {
                    newVect[i] = ContextFactory.Instance.CreateMessage();
                }
                m_sendVectList[producerIndex] = newVect;
            }
            // An unknown session name throws, and the previously chosen session stays in effect.
            if (transactedSessionName != "")
            {
                if (m_transactedSessionMap.ContainsKey(transactedSessionName) == false)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("CLIENT {0}: Transacted Session not found ({1})", IdStr, transactedSessionName);
                    throw new ApplicationException(s.ToString());
                }
                m_currentPubTransactedSession = m_transactedSessionMap[transactedSessionName];
            }
            else
            {
                m_currentPubTransactedSession = null;
            }
        }

        /// <summary>
        /// Publishes one message on the producer's reusable message. Tool data is written first so
        /// that, in attachment mode, _BuildMsg copies the attachment with the tool data already in
        /// it. The send goes to the current transacted session or, if none is set, the main
        /// session.
        /// </summary>
        public void PublishMsg(MsgProperties msgProps, int producerIndex)
        {
            IMessage msg = m_pubMsgsList[producerIndex];
            // With SDM check, the reusable message is replaced by one generated for
            // msgProps.SdmId, and the new message is kept in the slot for the next call.
            if (m_txStatsProps.WantSdmCheck)
            {
                msg.Dispose();
                msg = InteropTest.createMessageByNumber(msgProps.SdmId);
                m_pubMsgsList[producerIndex] = msg;
            }
            if (m_pubWantToolData)
            {
                if (m_wantUserPropToolData)
                {
                    SetToolDataAsProperties(msgProps, msg);
                } else
                {
                    SetToolDataAsAttachment(msgProps);
                }
            }
            _BuildMsg(msg, msgProps);
            ReturnCode returnCode = 0;
            try
            {
                if (m_currentPubTransactedSession != null)
                {
                    returnCode = m_currentPubTransactedSession.TransactedSession.Send(msg);
                }
                else
                {
                    returnCode = m_session.Send(msg);
                }
            }
            catch (OperationErrorException e)
            {
                LastErrorResponse = e.ErrorInfo;
                throw;
            }

            // A non-OK return without an exception becomes a general Exception naming the return
            // code.
            if (returnCode != ReturnCode.TALVOVIO_OK)
            {
                // Check for errors
                throw new Exception("Failed to send message, returned " + returnCode + ".");
            }
        }
        /// <summary>
        /// Sends several messages in one call using the producer's preallocated vector. The vector
        /// must hold at least as many messages as the list, so a 10-message vector with 4 props
        /// sends the first 4. This always goes to the main session, and a partial send throws.
        /// </summary>
        public void publishSendMultiple(List<MsgProperties> msgPropsList, int producerIndex)
        {
            IMessage[] vect = m_sendVectList[producerIndex];
            if (vect.Length < msgPropsList.Count) {
                throw new ApplicationException("CLIENT " + m_clientId + ": Send vector set incorrect: " + vect.Length + " " + msgPropsList.Count);
            }
            int i = 0;
            foreach (MsgProperties msgProps in msgPropsList)
            {
                if (m_pubWantToolData)
                {
                    if (m_wantUserPropToolData)
                    {
                        SetToolDataAsProperties(msgProps, vect[i]);
                    }
                    else
                    {
                        SetToolDataAsAttachment(msgProps);
                    }
                }
                _BuildMsg(vect[i], msgProps);
                i++;
            }
            int numSent;
            // Sends only the first msgPropsList.Count entries; numSent reports how many the API
            // accepted.
            m_session.Send(vect, 0, msgPropsList.Count, out numSent);
            if (numSent != msgPropsList.Count)
            {
                throw new ApplicationException("CLIENT " + m_clientId + " Not able to send all messages in call to sendMultiple: " + numSent);
            }
        }

        /// <summary>
        /// Reads the name currently set on the session.
        /// </summary>
        public string GetClientName()
        {
            return (string)m_session.GetProperty(SessionProperties.PROPERTY.CLIENT_NAME);
        }

        /// <summary>
        /// Changes the client name on the live session.
        /// </summary>
        public void SetClientName(string value)
        {
            m_session.ModifyProperty(SessionProperties.PROPERTY.CLIENT_NAME, value);
        }

        /// <summary>
        /// Replaces the OAuth2 access token and OIDC ID token on the session. Each change is tried
        /// separately, so a failure on the first does not stop the second. Failures are recorded in
        /// LastErrorResponse, not thrown.
        /// </summary>
        public void UpdateAuthOnReconnect(string accessToken, string idToken)
        {
            try { m_session.ModifyProperty(SessionProperties.PROPERTY.OAUTH2_ACCESSTOKEN, accessToken); }
            catch (OperationErrorException e) { LastErrorResponse = e.ErrorInfo; };
            try { m_session.ModifyProperty(SessionProperties.PROPERTY.OIDC_ID_TOKEN, idToken); }
            catch (OperationErrorException e) { LastErrorResponse = e.ErrorInfo; }
        }

        /// <summary>
        /// Reports broker capabilities keyed by capability name. Yes-or-no capabilities become "1"
        /// or "0", and valued ones are formatted from GetCapability's value.
        /// </summary>
        public Dictionary<string, string> GetRtrCapabilities()
        {
            Dictionary<string, string> rtrCapabilities = new Dictionary<string, string>();

            rtrCapabilities[CapabilityType.PubGuaranteedMessaging.ToString()] = m_session.IsCapable(CapabilityType.PubGuaranteedMessaging) ? "1" : "0";
            rtrCapabilities[CapabilityType.GuaranteedMessaging.ToString()] = m_session.IsCapable(CapabilityType.GuaranteedMessaging) ? "1" : "0";
            rtrCapabilities[CapabilityType.PassThrough.ToString()] = m_session.IsCapable(CapabilityType.PassThrough) ? "1" : "0";
            rtrCapabilities[CapabilityType.Browser.ToString()] = m_session.IsCapable(CapabilityType.Browser) ? "1" : "0";
            rtrCapabilities[CapabilityType.Command.ToString()] = m_session.IsCapable(CapabilityType.Command) ? "1" : "0";
            rtrCapabilities[CapabilityType.XpePublish.ToString()] = m_session.IsCapable(CapabilityType.XpePublish) ? "1" : "0";
            rtrCapabilities[CapabilityType.XaTransaction.ToString()] = m_session.IsCapable(CapabilityType.XaTransaction) ? "1" : "0";
            rtrCapabilities[CapabilityType.LocalTransaction.ToString()] = m_session.IsCapable(CapabilityType.LocalTransaction) ? "1" : "0";
            rtrCapabilities[CapabilityType.DynamicRootName.ToString()] = m_session.IsCapable(CapabilityType.DynamicRootName) ? "1" : "0";
            rtrCapabilities[CapabilityType.ReapplySubscriptions.ToString()] = m_session.IsCapable(CapabilityType.ReapplySubscriptions) ? "1" : "0";
            rtrCapabilities[CapabilityType.Xml.ToString()] = m_session.IsCapable(CapabilityType.Xml) ? "1" : "0";
            rtrCapabilities[CapabilityType.Svmr.ToString()] = m_session.IsCapable(CapabilityType.Svmr) ? "1" : "0";
            rtrCapabilities[CapabilityType.TemporaryEndpoint.ToString()] = m_session.IsCapable(CapabilityType.TemporaryEndpoint) ? "1" : "0";
            rtrCapabilities[CapabilityType.BrowserReplay.ToString()] = m_session.IsCapable(CapabilityType.BrowserReplay) ? "1" : "0";
            rtrCapabilities[CapabilityType.OAuth2.ToString()] = m_session.IsCapable(CapabilityType.OAuth2) ? "1" : "0";
            rtrCapabilities[CapabilityType.ActiveFlowIndication.ToString()] = m_session.IsCapable(CapabilityType.ActiveFlowIndication) ? "1" : "0";
            rtrCapabilities[CapabilityType.MultipleArchReplay.ToString()] = m_session.IsCapable(CapabilityType.MultipleArchReplay) ? "1" : "0";
            rtrCapabilities[CapabilityType.ElidingSupported.ToString()] = m_session.IsCapable(CapabilityType.ElidingSupported) ? "1" : "0";
            rtrCapabilities[CapabilityType.BufferSlice.ToString()] = m_session.IsCapable(CapabilityType.BufferSlice) ? "1" : "0";
            rtrCapabilities[CapabilityType.BufferCircular.ToString()] = m_session.IsCapable(CapabilityType.BufferCircular) ? "1" : "0";
            rtrCapabilities[CapabilityType.SubscriberLocalPriority.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.SubscriberLocalPriority).Value.Value);
            rtrCapabilities[CapabilityType.SubscriberNetworkPriority.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.SubscriberNetworkPriority).Value.Value);
            rtrCapabilities[CapabilityType.MaxCompression.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.MaxCompression).Value.Value);
            rtrCapabilities[CapabilityType.MinXmlCompressionSize.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.MinXmlCompressionSize).Value.Value);
            rtrCapabilities[CapabilityType.MaxReconnectTimeInSec.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.MaxReconnectTimeInSec).Value.Value);
            rtrCapabilities[CapabilityType.MaxReconnectRetries.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.MaxReconnectRetries).Value.Value);
            rtrCapabilities[CapabilityType.MaxSubscriberWindowSize.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.MaxSubscriberWindowSize).Value.Value);
            rtrCapabilities[CapabilityType.CreateQueueUsingRR.ToString()] = string.Format("{0}", m_session.GetCapability(CapabilityType.CreateQueueUsingRR).Value.Value);

            return rtrCapabilities;
        }

        /// <summary>
        /// Sends the request as ASCII bytes in the binary attachment and waits up to 10 seconds for
        /// a reply. The reply's attachment is decoded the same way, and an empty or missing one
        /// yields "".
        /// </summary>
        public string RequestReply(string topic, string request)
        {
            int waitTimeoutInMsecs = 10000;
            // Build topic from expression
            TopicProperties topicProps = null;
            string demuxId;
            int flags;
            // Only the topic part of the expression is used; any demux id or DA and DLO options
            // are parsed and then ignored.
            _BuildTopicFromExpression(topic, out topicProps, out demuxId, out flags);

            ITopic topicDest = ContextFactory.Instance.CreateTopic(topicProps);

            // Create the request message
            IMessage requestMsg = m_session.CreateMessage();
            requestMsg.Destination = topicDest;

            ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            requestMsg.BinaryAttachment = encoding.GetBytes(request);

            IMessage replyMsg;
            // Blocks for up to waitTimeoutInMsecs for the reply. The request message is disposed
            // whether or not its reply has an attachment.
            m_session.SendRequest(requestMsg, out replyMsg, waitTimeoutInMsecs);
            requestMsg.Dispose();

            string reply = "";

            if(replyMsg.BinaryAttachment != null && replyMsg.BinaryAttachment.Length != 0)
            {
                reply = encoding.GetString(replyMsg.BinaryAttachment, 0, replyMsg.BinaryAttachment.Length);
            }
            replyMsg.Dispose();

            return reply;
        }


        /// <summary>
        /// Commits, or rolls back when wantRollback is set, the named transacted session. An
        /// unknown name throws ApplicationException.
        /// </summary>
        public void CommitTransaction(string sessionName, bool wantRollback)
        {
            if (m_transactedSessionMap.ContainsKey(sessionName) == false)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("CLIENT {0}: Transacted Session not found ({1})", IdStr, sessionName);
                throw new ApplicationException(s.ToString());
            }
            m_transactedSessionMap[sessionName].Commit(wantRollback);
        }
        /// <summary>
        /// Acts on the transacted session chosen by the last UpdatePublishProps call; producerIndex
        /// does not change which session is used.
        /// </summary>
        public void CommitTransactionOnCurrPub(int producerIndex, bool wantRollback)
        {
            // Commit the transaction on the appropriate publisher jobItem's thread.
            m_currentPubTransactedSession.Commit(wantRollback);
        }
        /// <summary>
        /// Opens a transacted session with default properties and returns its API-assigned name,
        /// which is then the key for every later call. The session's receive stats are set up from
        /// m_xaStats so they can be merged into it on close.
        /// </summary>
        public string OpenTransactedSession(long transactionSize, int rollbackInterval, int transactionIdleTime)
        {
            ClientTransactedSession s = new ClientTransactedSession(this, transactionSize, rollbackInterval, transactionIdleTime);
            string sessionName;
            try
            {
                s.TransactedSession = m_session.CreateTransactedSession(
                new TransactedSessionProperties());
                s.RxPerfStats.Configure(m_xaStats);
                sessionName = s.TransactedSession.SessionName;
                m_transactedSessionMap.Add(sessionName, s);
            }
            catch (OperationErrorException e)
            {
                LastErrorResponse = e.ErrorInfo;
                ReturnCode returnCode = e.ReturnCode;
                SDKErrorSubcode subCode = e.ErrorInfo.SubCode;

                if (logger.IsInfoEnabled) logger.Info("CLIENT " + IdStr + ": OperationErrorException during CreateTransactedSession:  " +
                    "RC: " + returnCode.ToString() +
                    " SC: " + subCode.ToString() +
                    " ErrorInfo: " + e.ErrorInfo.ErrorStr);
                throw;
            }
            return sessionName;
        }
        /// <summary>
        /// Closes the named session and adds its receive stats to m_xaStats before removing it, so
        /// RxStats keeps counting them. An unknown name throws.
        /// </summary>
        public void CloseTransactedSession(string sessionName)
        {
            if (m_transactedSessionMap.ContainsKey(sessionName) == false)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("CLIENT {0}: Transacted Session not found ({1})", IdStr, sessionName);
                throw new ApplicationException(s.ToString());
            }
            ClientTransactedSession s1 = m_transactedSessionMap[sessionName];
            s1.Close();
            // Accumulate this session's stats before it's gone
            m_xaStats.Aggregate(s1.RxPerfStats);
            m_transactedSessionMap.Remove(sessionName);
        }
        /// <summary>
        /// Closes every open transacted session and merges each one's stats. The map is cleared
        /// after the loop so nothing changes during enumeration.
        /// </summary>
        public void CloseAllTransactedSessions()
        {
            foreach (KeyValuePair<string, ClientTransactedSession> pair in m_transactedSessionMap)
            {
                pair.Value.Close();
                // Accumulate this session's stats before it's gone
                m_xaStats.Aggregate(pair.Value.RxPerfStats);
            }
            m_transactedSessionMap.Clear();
        }

        /// <summary>
        /// Always throws an ApplicationException built from the given return code and the API's
        /// last error info, after recording that info in LastErrorResponse.
        /// </summary>
        public void HandleErrorWithException(ReturnCode csmpRc)
        {
            SDKErrorInfo errInfo = ContextFactory.Instance.GetLastSDKErrorInfo();
            LastErrorResponse = errInfo;
            StringBuilder s = new StringBuilder();
            s.AppendFormat(" Errordetails: RC: {0}, Sub Code: {1}, Response Code: {2}, Error String: {3}",
                csmpRc, errInfo.SubCode, errInfo.ResponseCode, errInfo.ErrorStr
            );
            throw new ApplicationException(s.ToString());
        }

        /// <summary>
        /// Lists the session's transmit and receive counters under the client id, one per line,
        /// with each name padded to 50 characters.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("Client Name: {0}", m_clientIdStr);
            s.AppendLine();

            IDictionary<Stats_Tx, long> txMap = m_session.GetTxStats();
            foreach (KeyValuePair<Stats_Tx, long> stat in txMap)
            {
                s.AppendFormat("{0,-50} = {1}", stat.Key, stat.Value);
                s.AppendLine();
            }

            IDictionary<Stats_Rx, long> rxMap = m_session.GetRxStats();
            foreach (KeyValuePair<Stats_Rx, long> stat in rxMap)
            {
                s.AppendFormat("{0,-50} = {1}", stat.Key, stat.Value);
                s.AppendLine();
            }

            s.AppendLine();
            return s.ToString();
        }

        /// <summary>
        /// Runs a received message through the receive checks and counts it. The message is counted
        /// last, so a check that throws leaves it uncounted.
        /// </summary>
        private void _ProcessMessage(IMessage recvMsg, PerfStats perfStats, ToolData toolData)
        {
            if (logger.IsDebugEnabled) { logger.Debug("CLIENT " + IdStr + ": processMessage called for message: {0}", recvMsg.ADMessageId); }
            // One receive time serves both the latency bucket and the received-message count.
            DateTime rxTime = DateTime.UtcNow;

            // Out-of-order detection by replication group message id applies to first deliveries
            // only.
            if (m_rxStatsProps.WantOrderCheck) {
                if (recvMsg.ReplicationGroupMessageId != null && !recvMsg.Redelivered) {
                    IReplicationGroupMessageId msgId = recvMsg.ReplicationGroupMessageId;
                    int idx = -1;
                    bool ooo = false;
                    bool found = true;
                    // Compares against the first stored entry that parses as a replication group
                    // message id; entries that fail to parse are skipped. found stays true only
                    // when no entry parses, and idx ends at the compared entry's position. For
                    // example, with entries [bad, good], idx is 1 and found is false.
                    if (perfStats.GetReplicationGroupMessageOOODetectionList(this) != null) {
                        foreach (String entryRef in perfStats.GetReplicationGroupMessageOOODetectionList(this)) {
                            idx++;
                            try {
                                IReplicationGroupMessageId other = ContextFactory.Instance.CreateReplicationGroupMessageId(entryRef);
                                if (other.Compare(msgId) > 0) { // If the stored one is greater than this one, we have out of order
                                    ooo = true;
                                }
                                found = false;
                                break;
                            }
                            catch (Exception) { //ignore, this entry didn't have replication group message ID
                            }
                        }
                    }
                    perfStats.UpdateReplicationGroupMessageOOODetection(this, msgId.ToString(), idx, ooo, found);
                }
            }

            // Tool data is decoded once for both latency and the slow path, from user properties
            // or from the attachment prefix, depending on the mode.
            if (m_rxStatsProps.WantLatency || m_wantSlowPath)
            {
                toolData.Clear();
                try
                {
                    if (m_wantUserPropToolData)
                    {
                        ReadToolDataFromProperties(recvMsg, perfStats, toolData);
                    }
                    else if (recvMsg.BinaryAttachment != null)
                    {
                        toolData.Decode(recvMsg.BinaryAttachment);
                    }
                }
                catch (Exception ex)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("CLIENT {0}: Error decoding tool data in ProcessMessage. Cause: {1}", IdStr, ex);
                    logger.Error(s);
                    Console.WriteLine("\n\n{0}\n\n", s);
                    throw;
                }
            }
            if (m_rxStatsProps.WantLatency)
            {
                _ProcessMessageLatency(recvMsg, rxTime, perfStats, toolData);
            }

            if (m_wantSlowPath)
            {
                _ProcessMessageSlowPath(recvMsg, perfStats, toolData);
            }
            perfStats.IncStatWithTime(PerfStats.StatType.NumMsgsRecv, rxTime);
        }

        /// <summary>
        /// Latency is the gap in high-resolution ticks between the send time carried in the tool
        /// data and now. For example, 1000 sent and 1500 received gives 500 ticks. Messages without
        /// a send time are skipped.
        /// </summary>
        private void _ProcessMessageLatency(IMessage recvMsg, DateTime recvTime, PerfStats perfStats, ToolData toolData)
        {
            long recvTimestamp = HighResolutionCounter.GetTickCount();
            if (toolData.HasLatency()) {
                long latency = recvTimestamp - toolData.Latency;

                perfStats.IncLatency(recvTime, latency);
                if (logger.IsDebugEnabled) {
                    logger.Debug("CLIENT {0}: Send: {1}, Receive: {2}, Latency: {3}", m_clientIdStr, toolData.Latency, recvTime, latency);
                    logger.Debug("Msec Latency: " + HighResolutionCounter.TotalMilliseconds(latency));
                }
            }
        }
        
        /// <summary>
        /// Applies every enabled per-message check to one message and its decoded tool data,
        /// recording results in perfStats.
        /// </summary>
        private void _ProcessMessageSlowPath(IMessage recvMsg, PerfStats perfStats, ToolData toolData)
        {
            // SLOW PATH
            if (m_rxStatsProps.WantOrderCheck)
            {
                // Messages without a message id are not order-checked and are not counted as
                // checked.
                if (toolData.HasMsgId())
                {
                    long msgIdProp = toolData.MsgId;
                    long streamIdProp = toolData.StreamId;
                    bool redelivered = recvMsg.Redelivered;
                    bool republished = toolData.Republished;

                    if (logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: order check called for message: {1}, redelivered flag ({2})", m_clientIdStr, msgIdProp, redelivered); }
                    if (redelivered)
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsRedelivered);
                    }

                    // A false result means an order error, which is logged. The message is counted
                    // as order-checked either way.
                    bool result = perfStats.CheckOrder(streamIdProp, msgIdProp, redelivered, republished);
                    if (result == false)
                    {
                        if (logger.IsWarnEnabled) logger.Warn("CLIENT " + IdStr + ": Order error detected for msg: " + msgIdProp);
                    }
                    perfStats.IncStat(PerfStats.StatType.NumMsgsOrderChecked);
                }
            }
            if (m_rxStatsProps.WantOrderMemory)
            {
                if (toolData.HasStreamId())
                {
                    perfStats.UpdateOrderMemory(toolData.MsgId, toolData.StreamId);
                }
            }
            // Checks each part that is present: the XML payload against its CRC, the attachment
            // against its CRC, and the user data against UserData. A single failed part fails the
            // message, and the overall OK or fail counter moves only when at least one part was
            // present.
            if (m_rxStatsProps.WantPayloadCheck)
            {
                int calcCrcVal = 0;
                Boolean crcOk = true;
                Boolean isPayload = false;
                if (toolData.HasCrcXmlPayload() && recvMsg.XmlContent != null && recvMsg.XmlContent.Length != 0)
                {
                    isPayload = true;
                    calcCrcVal = Crc32.GetCrc32(recvMsg.XmlContent);
                    if(logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: MsgId: {1}, XML Payload Received CRC: {2},Calculated CRC: {3}", this.IdStr, toolData.MsgId, toolData.CrcXmlPayload, calcCrcVal); }
                    if (calcCrcVal != toolData.CrcXmlPayload)
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcXmlPayloadFail);
                        crcOk = false;
                        if(logger.IsErrorEnabled) { logger.Warn("CLIENT {0}: MsgId: {1}, CRC XML payload error Recv CRC: {2},Calculated CRC: {3}", this.IdStr, toolData.MsgId, toolData.CrcXmlPayload, calcCrcVal); }
                    }
                    else
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcXmlPayloadOk);
                    }
                }

                if (toolData.HasCrcBinAttach())
                {
                    isPayload = true;
                    // The CRC covers the bytes after the decoded tool-data prefix, mirroring the
                    // sender's offset in UpdateToolData. For example, a 24-byte prefix on a
                    // 100-byte attachment gives a CRC over 76 bytes.
                    int offset = toolData.DecodedSize;
                    // This message has a binary attachment with a crc right after
                    if (recvMsg.BinaryAttachment.Length - offset > 0)
                    {
                        calcCrcVal = Crc32.GetCrc32(recvMsg.BinaryAttachment, offset);
                        if(logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: MsgId: {1}, Attachment Received CRC: {2},Calculated CRC: {3}", this.IdStr, toolData.MsgId, toolData.CrcBinAttach, calcCrcVal); }
                        if (calcCrcVal != toolData.CrcBinAttach)
                        {
                            perfStats.IncStat(PerfStats.StatType.NumMsgsCrcBinAttachFail);
                            crcOk = false;
                            if (logger.IsWarnEnabled) { logger.Warn("CLIENT {0}: MsgId: {1}, CRC Binary Attachment error Recv CRC: {2},Calculated CRC: {3}", this.IdStr, toolData.MsgId, toolData.CrcBinAttach, calcCrcVal); }
                        }
                        else
                        {
                            perfStats.IncStat(PerfStats.StatType.NumMsgsCrcBinAttachOk);
                        }
                    }
                }

                if (recvMsg.UserData != null && recvMsg.UserData.Length != 0)
                {
                    isPayload = true;
                    if (CommonUtils.Compare(recvMsg.UserData, UserData) == false)
                    {
                        if (logger.IsWarnEnabled) { logger.Warn("CLIENT {0}: MsgId: {1}, UD Recv: {2}", this.IdStr, toolData.MsgId, recvMsg.UserData); }
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcUdFail);
                        crcOk = false;
                    }
                    else
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcUdOk);
                    }
                }
                if (isPayload)
                {
                    if (crcOk)
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcOk);
                    }
                    else
                    {
                        perfStats.IncStat(PerfStats.StatType.NumMsgsCrcFail);
                        if(logger.IsWarnEnabled) logger.Warn("Dumping msg due to CRC failure : \n{0}", recvMsg.Dump());
                    }
                }
            }
            if (m_rxStatsProps.WantCIDStats)
            {
                perfStats.IncCidStats(recvMsg.ConsumerIdList);
            }
            if (m_rxStatsProps.WantFullMsgCheck)
            {
                if (recvMsg.XmlContent != null && recvMsg.XmlContent.Length != 0)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsXmlPayload);
                }
                if (recvMsg.BinaryAttachment != null && recvMsg.BinaryAttachment.Length != 0)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsBinAttach);
                }
                if (recvMsg.UserData != null && recvMsg.UserData.Length != 0)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsUd);
                }
                if (recvMsg.ConsumerIdList != null && recvMsg.ConsumerIdList.Count > 0)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCid);
                }
                if (recvMsg.Destination != null)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsTopic);
                }
            }

            if (m_wantCacheMsgStats)
            {
                // Suspect messages count as cached and also as suspect. For example, a suspect
                // message adds one to both NumCacheMsgsRecv and NumCacheSuspectRecv.
                if (recvMsg.CacheStatus == MessageCacheStatus.LIVE)
                {
                    perfStats.IncStat(PerfStats.StatType.NumLiveMsgsRecv);
                }
                else if (recvMsg.CacheStatus == MessageCacheStatus.CACHED)
                {
                    perfStats.IncStat(PerfStats.StatType.NumCacheMsgsRecv);
                }
                else if (recvMsg.CacheStatus == MessageCacheStatus.SUSPECT)
                {
                    perfStats.IncStat(PerfStats.StatType.NumCacheMsgsRecv);
                    perfStats.IncStat(PerfStats.StatType.NumCacheSuspectRecv);
                }
                else
                {
                    logger.Error("CLIENT {0}: Unexpected cache stats in msg: {1}", IdStr, recvMsg.CacheStatus);
                }
            }

            // A structured-data validation failure is counted as a CRC failure and then rethrown,
            // so the message is not counted as received.
            if (m_rxStatsProps.WantSdmCheck)
            {
                try
                {
                    InteropTest.validateRecvMsg(recvMsg);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcOk);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcSdmOk);

                }
                catch (Exception e)
                {
                    logger.Warn("Error decoding structured data msg. Ex=" + e.Message);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcFail);
                    perfStats.IncStat(PerfStats.StatType.NumMsgsCrcSdmFail);
                    throw;
                }
            }

            if (m_wantDIStats)
            {
                if (recvMsg.DiscardIndication)
                {
                    perfStats.IncStat(PerfStats.StatType.NumMsgsDiSet);
                }
            }

            if (m_wantMsgDump)
            {
                Console.Out.WriteLine("^^^^^^^^^^^^^^^^^^ Start Message ^^^^^^^^^^^^^^^^^^^^^^^^^^^");
                Console.Out.WriteLine(recvMsg.Dump());
                if (recvMsg.BinaryAttachment != null && recvMsg.BinaryAttachment.Length != 0 && toolData.HasData())
                {
                    Console.Out.WriteLine("Tool Data:");
                    Console.Out.WriteLine(toolData.ToString());
                }
                Console.Out.WriteLine("^^^^^^^^^^^^^^^^^^ End Message ^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            }

            if (m_wantSlowSubDelay)
            {
                // The delay runs only while enabled and connected, and both conditions are checked
                // again between sleeps.
                if (m_slowSubDelayEnabled && IsConnected)
                {
                    int totalDelay = m_clientProps.SlowSubDelayInMsec;
                    int numSleeps;
                    int sleepDelay;
                    // A long delay is split into 100 ms sleeps so that a subscription change or a
                    // disconnect ends it within about 100 ms. For example, 750 ms becomes 7 sleeps
                    // totalling 700 ms, with the remainder dropped, while 300 ms is a single
                    // sleep.
                    if (totalDelay > 500) // arbitrary, but assume we never could sleep accurately under the 500 msec range
                    {
                        numSleeps = totalDelay / 100;
                        sleepDelay = 100;
                    }
                    else
                    {
                        numSleeps = 1;
                        sleepDelay = totalDelay;
                    }

                    while (m_slowSubDelayEnabled && IsConnected && numSleeps > 0)
                    {
                        Thread.Sleep(sleepDelay);
                        numSleeps--;
                    }
                    if (logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: Done Sleeping for slow subscriber.", IdStr); }
                }
            }
        }

        /// <summary>
        /// Builds session properties from the client settings. A value of -1, an empty string, or a
        /// size of 0 or less leaves the API default. Extra key-value pairs are applied last and
        /// override everything before them.
        /// </summary>
        private SessionProperties _PopulateSessionProperties()
        {
            SessionProperties sessionProps = new SessionProperties();
            
	        sessionProps.Host = m_clientProps.Host;
            
	        // A username is generated unless the username is empty and the scheme is client
	        // certificate, Kerberos or OAuth2; in those cases it is left null. An empty username
	        // with basic authentication still gets GenerateClientUsername(Id).
	        if (m_clientProps.Username != "" || (m_clientProps.Username == "" && m_clientProps.AuthenticationScheme != AuthenticationScheme.CLIENT_CERTIFICATE && m_clientProps.AuthenticationScheme != AuthenticationScheme.GSS_KRB && m_clientProps.AuthenticationScheme != AuthenticationScheme.OAUTH2))
            {
                sessionProps.UserName = m_clientProps.GenerateClientUsername(Id);
            }
	        else
	        {
	            sessionProps.UserName = null;
	        }
            
            sessionProps.Password = m_clientProps.Password;
        
	        // The client name goes into the session properties only when it is not to be changed
	        // after connecting; Connect handles the other case.
	        if (m_clientProps.ClientNamePrefix != "" && m_clientProps.WantChangeClientName==false)  // Create clientName
            {
                sessionProps.ClientName = m_clientProps.GenerateClientName(Id);
        	}
            
            sessionProps.VPNName = m_clientProps.Vpn;
            if (m_clientProps.Description != "")
            {
                sessionProps.ClientDescription = m_clientProps.Description;
            }
                    
            sessionProps.TcpNoDelay = m_clientProps.TcpNoDelay;
            
            sessionProps.IgnoreDuplicateSubscriptionError = m_clientProps.IgnoreExistsErrors; 
            // Connect and subscribe both block by default. Connect is switched to non-blocking
            // below for non-blocking connects and for replication reconnects.
            sessionProps.ConnectBlocking = true;
            sessionProps.SubscribeBlocking = true;
            
            // The write timeout and keepalive accept 0, while the buffer sizes below must be above
            // 0 to be applied.
            if (m_clientProps.BlockingWriteTimeoutInMsecs >= 0) 
                sessionProps.BlockingWriteTimeoutInMsecs = m_clientProps.BlockingWriteTimeoutInMsecs;
            if (m_clientProps.KeepAliveIntervalInMsecs >= 0)
                sessionProps.KeepAliveIntervalInMsecs = m_clientProps.KeepAliveIntervalInMsecs;

            if (m_clientProps.SessionBufferSizeInBytes > 0)
                sessionProps.SdkBufferSize = m_clientProps.SessionBufferSizeInBytes;

            if (m_clientProps.SocketReceiveBufferSizeInBytes > 0)
                sessionProps.SocketReceiveBufferSizeInBytes = m_clientProps.SocketReceiveBufferSizeInBytes;
            if (m_clientProps.SocketSendBufferSizeInBytes > 0)
                sessionProps.SocketSendBufferSizeInBytes = m_clientProps.SocketSendBufferSizeInBytes;

            //Publish / Consume Window settings
            if (m_clientProps.ADPublishWindowSize != -1)
            {
                sessionProps.ADPublishWindowSize = m_clientProps.ADPublishWindowSize;
            }
            if (m_clientProps.ADPublishAckTimerInMsecs != -1)
            {
                sessionProps.ADPublishAckTimerInMsecs = m_clientProps.ADPublishAckTimerInMsecs;
            }
            if (m_clientProps.DtoLocalPriority!= -1)
            {
                sessionProps.SubscriberLocalPriority = m_clientProps.DtoLocalPriority;
            }
            if (m_clientProps.DtoNetworkPriority != -1)
            {
                sessionProps.SubscriberNetworkPriority = m_clientProps.DtoNetworkPriority;
            }
            if (m_clientProps.CompressionLevel != -1)
            {
                sessionProps.CompressionLevel = m_clientProps.CompressionLevel;
            }
 
            if (m_clientProps.ReconnectRetries != -1)
            {
                sessionProps.ReconnectRetries = m_clientProps.ReconnectRetries;
            }

            //delivery mode
            if (m_clientProps.ReconnectFailAction != "")
            {
                // Accepts "disconnect", "auto_retry" or "auto-retry" in any case, or the exact
                // enum name. Anything else is logged and the default kept.
                if (m_clientProps.ReconnectFailAction.ToLower().Equals("disconnect") || m_clientProps.ReconnectFailAction.Equals(SessionProperties.GuaranteedDeliveryReconnectFailAction.DISCONNECT.ToString()))
                {
                    sessionProps.GdReconnectFailAction = SessionProperties.GuaranteedDeliveryReconnectFailAction.DISCONNECT;
                }
                else if (m_clientProps.ReconnectFailAction.ToLower().Equals("auto_retry") || m_clientProps.ReconnectFailAction.ToLower().Equals("auto-retry") || m_clientProps.ReconnectFailAction.Equals(SessionProperties.GuaranteedDeliveryReconnectFailAction.AUTO_RETRY.ToString()))
                {
                    sessionProps.GdReconnectFailAction = SessionProperties.GuaranteedDeliveryReconnectFailAction.AUTO_RETRY;
                }
                else
                {
                    logger.Warn("Ignoring invalid \"Guaranteed Delivery Reconnect Fail Action\" session property value provided: " + m_clientProps.ReconnectFailAction);
                }
            }

            if (m_clientProps.ReeconnectWaitTimeInMsecs != -1)
            {
                sessionProps.ReconnectRetriesWaitInMsecs = m_clientProps.ReeconnectWaitTimeInMsecs;
            }
            if (m_clientProps.ADAckEventMode != "")
            {
                if (m_clientProps.ADAckEventMode == AckEventMode.PER_MSG)
                {
                    sessionProps.AckEventMode = SessionProperties.AckMode.PER_MESSAGE;
                }
                else if (m_clientProps.ADAckEventMode == AckEventMode.WINDOWED)
                {
                    sessionProps.AckEventMode = SessionProperties.AckMode.WINDOWED;
                }
                else
                {
                    logger.Warn("CLIENT {0}: Unrecognized AckEventMode: {1}", IdStr, m_clientProps.ADAckEventMode);
                }
            }
            if (m_clientProps.SslProtocol != "")
            {
                sessionProps.SSLProtocol = m_clientProps.SslProtocol;
            }
            if (m_clientProps.WantNonBlockingConnect || m_clientProps.WantReplicationReconnect)
            {
                sessionProps.ConnectBlocking = false;
            }

            //SSL properties start
            if (m_clientProps.SslExcludedProtocols != "")
            {
                sessionProps.SSLExcludedProtocols = m_clientProps.SslExcludedProtocols;
            }
            // The certificate validation switches are written only when turned off; otherwise the
            // API default stays.
            if (m_clientProps.SslValidateCertificate == false)
            {
                sessionProps.SSLValidateCertificate = m_clientProps.SslValidateCertificate;
            }
            if (m_clientProps.SslValidateCertificateDate == false)
            {
                sessionProps.SSLValidateCertificateDate = m_clientProps.SslValidateCertificateDate;   
            }
            if (m_clientProps.SslValidateCertificateHostname == false)
            {
                sessionProps.SSLValidateCertificateHost = m_clientProps.SslValidateCertificateHostname;
            }
            if (m_clientProps.SslCipherSuites != "")
            {
                sessionProps.SSLCipherSuites = m_clientProps.SslCipherSuites;
            }
            if (m_clientProps.SslTrustStoreDir != "")
            {
                // In load-store mode, every file in the directory is loaded as a certificate into
                // one collection. A missing directory yields an empty collection, and a file that
                // is not a certificate makes the X509Certificate2 constructor throw.
                if (m_clientProps.SslLoadStoreObject)
                {
                    X509Certificate2Collection certStore = new X509Certificate2Collection();
                    if(System.IO.Directory.Exists(m_clientProps.SslTrustStoreDir))
                    {
                        System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(m_clientProps.SslTrustStoreDir);
                        foreach (System.IO.FileInfo fi in d.GetFiles())
                        {
                            certStore.Add(new X509Certificate2(fi.FullName));
                        }
                    }

                    sessionProps.SSLTrustStore = certStore;
                }
                else
                {
                    sessionProps.SSLTrustStoreDir = m_clientProps.SslTrustStoreDir;
                }
            }
            if (m_clientProps.SslTrustedCommonNameList != "")
            {
                sessionProps.SSLTrustedCommonNameList = m_clientProps.SslTrustedCommonNameList;
            }
            if (m_clientProps.SslClientCertificateFile != "")
            {
                // Both modes pass the same file path; load-store mode only adds a log line.
                if (m_clientProps.SslLoadStoreObject)
                {
                    logger.Info("Using cert file in load store object mode");
                    sessionProps.SSLClientCertificateFile = m_clientProps.SslClientCertificateFile;
                }
                else
                {
                    sessionProps.SSLClientCertificateFile = m_clientProps.SslClientCertificateFile;
                }
            }
            if (m_clientProps.SslClientPrivateKeyFile != "")
            {
                sessionProps.SSLClientPrivateKeyFile = m_clientProps.SslClientPrivateKeyFile;
            }
            if (m_clientProps.SslClientPrivateKeyFilePassword != "")
            {
                sessionProps.SSLClientPrivateKeyFilePassword = m_clientProps.SslClientPrivateKeyFilePassword;
            }
            if (m_clientProps.SslConnectionDowngradeTo != "")
            {
                sessionProps.SSLConnectionDowngradeTo = m_clientProps.SslConnectionDowngradeTo;
            }
            //SSL properties end
	    
            if (m_clientProps.AuthenticationScheme != "")
            {
                // Maps the scheme names to API values, with GSS_KRB becoming Kerberos. An unknown
                // name keeps the default.
                if (m_clientProps.AuthenticationScheme == AuthenticationScheme.BASIC)
                {
                    sessionProps.AuthenticationScheme = AuthenticationSchemes.BASIC;
                }
                else if (m_clientProps.AuthenticationScheme == AuthenticationScheme.CLIENT_CERTIFICATE)
                {
                    sessionProps.AuthenticationScheme = AuthenticationSchemes.CLIENT_CERTIFICATE;
                }
                else if (m_clientProps.AuthenticationScheme == AuthenticationScheme.GSS_KRB)
                {
                    sessionProps.AuthenticationScheme = AuthenticationSchemes.KERBEROS;
                }
                else if (m_clientProps.AuthenticationScheme == AuthenticationScheme.OAUTH2)
                {
                    sessionProps.AuthenticationScheme = AuthenticationSchemes.OAUTH2;
                }
            }

            if (m_clientProps.OauthAccessToken != null && m_clientProps.OauthAccessToken.Length > 0)
            {
                sessionProps.OAuth2AccessToken = m_clientProps.OauthAccessToken;
            }

            if (m_clientProps.OauthIssuerId != null && m_clientProps.OauthIssuerId.Length > 0) 
            {
                sessionProps.OAuth2IssuerIdentifier = m_clientProps.OauthIssuerId;
            }

            if (m_clientProps.OauthIdToken != null && m_clientProps.OauthIdToken.Length > 0) 
            {
                sessionProps.OidcIdToken = m_clientProps.OauthIdToken;
            }

            sessionProps.ReapplySubscriptions = m_clientProps.WantReapplySubscriptions;

            sessionProps.TopicDispatch = m_clientProps.WantDispatchSession;

            sessionProps.NoLocal = m_clientProps.WantNoLocal;

            //extra properties pair
            if(m_clientProps.ExtraPropsList.Length != 0)
            {
                IDictionary<string, string> propertiesMap = sessionProps.ToDictionary();
                for(int i=0; i  < m_clientProps.ExtraPropsList.Length ;i+=2 )
                {
                    propertiesMap[m_clientProps.ExtraPropsList[i]] = m_clientProps.ExtraPropsList[i+1];
                }
                // The properties are rebuilt from the dictionary, so the extra pairs override any
                // setting made above.
                sessionProps = SessionProperties.FromDictionary(propertiesMap);
            }
            
            if (m_clientProps.WantPropsClone)
                return (SessionProperties)sessionProps.Clone();
            return sessionProps;
        }

        /// <summary>
        /// Updates stats, ack tracking, error info and ClientState from session events on the API's
        /// callback thread.
        /// </summary>
        private void _HandleSessionEvent(object sender, SessionEventArgs args)
        {
            switch (args.Event)
            {
                case SessionEvent.Acknowledgement:
                    m_stats.IncStat(PerfStats.StatType.NumAckEvents, 1);
                    // With order check, the correlation key is the message id that _BuildMsg set.
                    // One ack can cover several messages, so the gap is counted: last 100 and ack
                    // 105 adds 5 acked. An ack that does not move forward is logged and not
                    // counted.
                    if(m_txStatsProps.WantOrderCheck)
                    {
                        long ackMsgId = (long)args.CorrelationKey;
                        if(ackMsgId > LastAckedMsgId) {
                            m_stats.IncStat(PerfStats.StatType.NumPubMsgsAcked, ackMsgId - LastAckedMsgId);
                            LastAckedMsgId = ackMsgId;
                        } else {
                            logger.Error("CLIENT {0}: Received ACK event for {1} after {2}", IdStr, ackMsgId, LastAckedMsgId);
                        }
                        logger.Debug("CLIENT {0}: SessionEvent.Acknowledgement for msg: {1}", IdStr, ackMsgId);
                    }
                    break;
                case SessionEvent.RejectedMessageError:
                    m_stats.IncStat(PerfStats.StatType.NumNackEvents, 1);
                    LastErrorResponse = ContextFactory.Instance.GetLastSDKErrorInfo();
                    // A nack counts one message. It moves LastAckedMsgId forward unless the
                    // subcode is a replication error, and a jump of more than one is logged but
                    // still applied.
                    if(m_txStatsProps.WantOrderCheck)
                    {
                        long ackMsgId = (long)args.CorrelationKey;
                        if(ackMsgId > LastAckedMsgId) {
                            m_stats.IncStat(PerfStats.StatType.NumPubMsgsAcked, 1);
                            SDKErrorSubcode subcode = LastErrorResponse.SubCode;
                            if (! subcode.Equals(SDKErrorSubcode.REPLICATION_ERROR)) { // Don't update last ack'ed msg ID if it is a replication error
                                if(ackMsgId - LastAckedMsgId != 1)
                                    logger.Error("CLIENT {0}: Received NACK event for {1} after {2}", IdStr, ackMsgId, LastAckedMsgId);
                                LastAckedMsgId = ackMsgId;
                            }
                        } else {
                            logger.Error("CLIENT {0}: Received NACK event for {1} after {2}", IdStr, ackMsgId, LastAckedMsgId);
                        }
                    }
                    logger.Warn("CLIENT {0}: Appliance rejected published message due to {1} {2}", IdStr, args.ResponseCode, args.Info);
                    m_asyncExceptionOccured = true;
                    break;
                case SessionEvent.MessageTooBig:
                    logger.Warn("CLIENT {0}: Received message that was too large. {1} {2}", IdStr, args.ResponseCode, args.Info);
                    m_asyncExceptionOccured = true;
                    LastErrorResponse = ContextFactory.Instance.GetLastSDKErrorInfo();
                    break;
                case SessionEvent.DownError:
                case SessionEvent.ConnectFailedError:
                    m_clientState = ClientStateType.Disconnected;
                    SDKErrorSubcode downSubcode = ContextFactory.Instance.GetLastSDKErrorInfo().SubCode;
                    // For a replication unknown-flow-name error with replication reconnect
                    // enabled, m_isConnected is cleared so Connect does not return early. Connect
                    // then runs from inside this event callback.
                    if(downSubcode.Equals(SDKErrorSubcode.REPLICATION_ERROR_UNKNOWN_FLOW_NAME)) {
                        logger.Info("CLIENT {0}: Received UnknownFlowName.", IdStr);
                        if(m_clientProps.WantReplicationReconnect) {
                            // For replication, we must reconnect automatically
                            m_isConnected = false;
                            m_replicationReconnecting = true;
                            Connect();
                        }
                    }
                    m_asyncExceptionOccured = true;
                    LastErrorResponse = ContextFactory.Instance.GetLastSDKErrorInfo();
                    break;
                case SessionEvent.Reconnecting:
                    m_clientState = ClientStateType.Reconnecting;
                    break;
                case SessionEvent.Reconnected:
                case SessionEvent.UpNotice:
                    m_clientState = ClientStateType.Connected;
                    break;
                case SessionEvent.RepublishUnackedMessages:
                    logger.Warn("Client {0}: RepublishUnackedMessages: {1}", IdStr, args.Info);
                    break;
                default:
                    if(logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: Received event {1}", IdStr, args.Event); }
                    break;
            }
        }

        /// <summary>
        /// Processes a main-session message into the shared stats. The message is disposed only
        /// after processing succeeds; on an error it is logged, printed and rethrown.
        /// </summary>
        private void _HandleMessageEvent(object sender, MessageEventArgs args)
        {
            try
            {
                _ProcessMessage(args.Message, m_stats, m_rxToolData);
            }
            catch (Exception ex)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("CLIENT {0}: Error decoding tool data in HandleMessageEvent. Cause: {1}", IdStr, ex);
                logger.Error(s);
                Console.WriteLine("\n\n{0}\n\n", s);
                throw ex;
            }
            args.Message.Dispose();
        }

        /// <summary>
        /// Finds the transacted session from the delivering flow, counts the message into that
        /// session's own stats and tool data, then lets OnMessage commit or roll back at the
        /// transaction boundary.
        /// </summary>
        private void _HandleTransactedMessageEvent(object sender, MessageEventArgs args)
        {
            try
            {
                IFlow flow = (IFlow)sender;
                ClientTransactedSession s = m_flowTransactedSessionMap[flow];
                _ProcessMessage(args.Message, s.RxPerfStats, s.RxToolData);
                s.OnMessage();
            }
            catch (Exception ex)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("CLIENT {0}: Error decoding tool data in HandleTransactedMessageEvent. Cause: {1}", IdStr, ex);
                logger.Error(s);
                Console.WriteLine("\n\n{0}\n\n", s);
                throw ex;
            }
            args.Message.Dispose();
        }

        /// <summary>
        /// Picks the endpoint map by endpoint kind and durability, using the same key each map is
        /// filled with. An endpoint of unknown kind gets a throwaway dictionary, so its status is
        /// returned but not kept.
        /// </summary>
        private FlowStatus _GetFlowStatus(IFlow flow) {
            FlowStatus status;
            string epName = "";
            Dictionary<string, FlowData> map;
            IEndpoint endpoint = flow.GetEndpoint();
            if(endpoint is ITopicEndpoint)
            {
                if(endpoint.Durable) {
                    epName = endpoint.Name;
                    map = m_topicsMap;
                }
                else {
                    epName = endpoint.Name;
                    map = m_tempTopicsMap;
                }
            }
            else if(endpoint is IQueue)
            {
                if (endpoint.Durable) {
                    epName = endpoint.Name;
                    map = m_queuesMap;
                }
                else {
                    epName = Helper.Destination.GetEncodedName(flow.GetDestination());
                    map = m_tempQueuesMap;
                }
            }
            else
            {
                logger.Error("_GetFlowStatus: Unknown endpoint type");
                map = new Dictionary<string, FlowData>();
            }
            // An event can arrive for a flow not yet recorded, such as a temporary endpoint during
            // CreateFlow. A FlowData is added for it here, and TempEndpointUpdate then keeps this
            // entry.
            if (map.ContainsKey(epName)) {
                status = map[epName].FlowStatus;
            } else {
                // Must be a new temporary endpoint, auto-generated.
                // Create new FlowStatus and add to map
                status = new FlowStatus();
                FlowData newFlowData = new FlowData(this);
                newFlowData.FlowHandle = flow;
                newFlowData.FlowStatus = status;
                map[epName] = newFlowData;
            }
            return status;
        }

        /// <summary>
        /// Logs every flow event and tracks the active-flow state for active and inactive events. A
        /// repeat of the current state is logged as an error, and other events are only logged.
        /// </summary>
        private void _HandleFlowEvent(object source, FlowEventArgs args)
        {
            if(args.Event == FlowEvent.DownError) { // Error
                if(logger.IsWarnEnabled) logger.Warn("Flow Event Received: '{0}'; SubCode: '{1}' ({2})",
                    args, ContextFactory.Instance.GetLastSDKErrorInfo().SubCode.ToString(), (int)ContextFactory.Instance.GetLastSDKErrorInfo().SubCode
                    );
            } else {
                if(logger.IsInfoEnabled) logger.Info("Flow Event Received: '{0}' Type: '{1}' Text: '{2}'",
                    args.Event, args.ResponseCode.ToString(), args.Info
                    );
            }
                 
            IFlow flow = (IFlow)source;
            FlowStatus status = null;
            
            switch (args.Event)
            {
                case FlowEvent.FlowActive:
                    status = _GetFlowStatus(flow);
                    if(status.AfiState == ActiveFlowIndicationType.ACTIVE) {
                        logger.Error(string.Format("CLIENT {0}: Flow ({1}) Recv FlowEvent.FlowActive when already ACTIVE",
                                                   m_clientIdStr, flow.GetEndpoint().Name));
                    } else {
                        logger.Info(string.Format("CLIENT {0}: Flow ({1}) Recv FlowEvent.FlowActive",
                                    m_clientIdStr, flow.GetEndpoint().Name));
                    }
                    status.AfiState = ActiveFlowIndicationType.ACTIVE;
                    break;
                case FlowEvent.FlowInactive:
                    status = _GetFlowStatus(flow);
                    if(status.AfiState == ActiveFlowIndicationType.INACTIVE) {
                        logger.Error(string.Format("CLIENT {0}: Flow ({1}) Recv FlowEvent.FlowInactive when already INACTIVE",
                                     m_clientIdStr, flow.GetEndpoint().Name));
                    } else {
                        logger.Info(string.Format("CLIENT {0}: Flow ({1}) Recv FlowEvent.FlowInactive",
                                    m_clientIdStr, flow.GetEndpoint().Name));
                    }
                    status.AfiState = ActiveFlowIndicationType.INACTIVE;
                    break;
            }
        }

        /// <summary>
        /// Turns the asynchronous cache callback into the same accounting that the blocking path
        /// uses.
        /// </summary>
        private void _HandleCacheRequestEvent(object sender, CacheRequestEventArgs args)
        {
            _ProcessCacheRequestEvent(args.RequestEvent, args.RequestId, args.ReturnCode, args.SubCode);
        }

        /// <summary>
        /// Counts a cache response by result. OK counts as a success, incomplete is counted by
        /// subcode, and fail or any other return code counts as an error. An event other than
        /// RESPONSE also counts as an error.
        /// </summary>
        private void _ProcessCacheRequestEvent(CacheRequestEvent requestEvent, long requestId, ReturnCode returnCode, SDKErrorSubcode subCode)
        {
            if (logger.IsDebugEnabled) { logger.Debug("CLIENT {0}: cacheEventFunc called for request Id {1}, rc: {2}, sc: {3}", IdStr, requestId, returnCode, subCode); }
            if (requestEvent == CacheRequestEvent.RESPONSE)
            {
                m_stats.IncStat(PerfStats.StatType.NumCacheRespRecv);

                switch(returnCode) {
                case ReturnCode.TALVOVIO_OK:
                    m_stats.IncStat(PerfStats.StatType.NumCacheReqOk);
                    break;
                case ReturnCode.TALVOVIO_INCOMPLETE:
                    //need to turn sub code response into a specific stat
                    switch (subCode)
                    {
                        case SDKErrorSubcode.CACHE_NO_DATA:
                            m_stats.IncStat(PerfStats.StatType.NumCacheReqIncompNoData);
                            break;
                        case SDKErrorSubcode.SUSPECT_DATA:
                            m_stats.IncStat(PerfStats.StatType.NumCacheReqIncompSuspect);
                            break;
                        case SDKErrorSubcode.CACHE_TIMEOUT:
                            m_stats.IncStat(PerfStats.StatType.NumCacheReqIncompTimeout);
                            break;
                        case SDKErrorSubcode.CACHE_CANCELLED:
                            m_stats.IncStat(PerfStats.StatType.NumCacheReqIncompCancelled);
                            break;
                        default:
                            logger.Info("CLIENT {0}: Unusual error subcode {1}", IdStr, subCode);
                            m_stats.IncStat(PerfStats.StatType.NumCacheReqError);
                            break;
                    }
                    break;
                case ReturnCode.TALVOVIO_FAIL:
                    m_stats.IncStat(PerfStats.StatType.NumCacheReqError);
                    break;
                default:
                    logger.Error("CLIENT {0}: Error with cache event info. Unexpected RC: {1}", IdStr, returnCode);
                    m_stats.IncStat(PerfStats.StatType.NumCacheReqError);
                    break;
                }
            }
            else //failure has occured
            {
                logger.Error("CLIENT {0}: Unknown event {1}", IdStr, requestEvent);
                m_stats.IncStat(PerfStats.StatType.NumCacheReqError);
            }                
        }

        /// <summary>
        /// Parses an XPE subscription of the form consumer id &lt;CID_END/&gt; expression
        /// &lt;XPE_END/&gt; prefix=namespace &lt;NS_END/&gt; .... For example,
        /// 7&lt;CID_END/&gt;/a/b&lt;XPE_END/&gt;x=urn:a&lt;NS_END/&gt; gives consumer id 7,
        /// expression /a/b and the namespace map {x: urn:a}. Empty pieces are dropped by
        /// RemoveEmptyEntries.
        /// </summary>
        private XpeProperties _BuildXpeFromExpression(string xpe)
        {
            string[] XPE_END = new string[] { "<XPE_END/>" };
            string[] CID_END = new string[] { "<CID_END/>" };
            string[] NS_END = new string[] { "<NS_END/>" };

            string xpeString = xpe;
            XpeProperties props = new XpeProperties();

            if(xpeString.IndexOf(CID_END[0]) != -1)
            {
                string[] parts;
                parts = xpeString.Split(CID_END, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Invalid Xpe format for: {0}.  Following CID split, length not 2.  Length is {1}", xpe, parts.Length);
                    throw new ArgumentException(s.ToString());
                }
                // A consumer id that is not numeric makes long.Parse throw FormatException.
                props.ConsumerId = long.Parse(parts[0]);

                xpeString = parts[1];
            }

            if (xpeString.IndexOf(XPE_END[0]) == -1) //check is probably redundant here
            {
                props.Expression = xpeString;
            }
            else
            {
                string[] parts;
                parts = xpeString.Split(XPE_END, System.StringSplitOptions.RemoveEmptyEntries);

                //x=1 we can just leave it
                if (parts.Length == 1)
                {
                    props.Expression = parts[0];
                }

                //x=2 we need to split it more
                else if (parts.Length == 2)
                {
                    props.Expression = parts[0];
                    xpeString = parts[1];

                    parts = xpeString.Split(NS_END, System.StringSplitOptions.RemoveEmptyEntries);
                    Dictionary<string,string> nsMap = new Dictionary<string,string>();

                    foreach (string nsStr in parts)
                    {
                        _ExtractPrefixAndNamespace(nsStr, nsMap);
                    }

                    props.Namespaces = nsMap;
                }

                //x=other, which means something wrong
                else
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Invalid Xpe format for: {0}.  Following XPE_END split, length not 1 or 2.  Length is {1}", xpe, parts.Length);
                    throw new ArgumentException(s.ToString());
                }
            }

            return props;
        }

        /// <summary>
        /// Parses a topic subscription of the form demux id &lt;DEMUX_ID/&gt; topic
        /// &lt;TOPIC_END/&gt; DA=1,DLO=1. For example,
        /// d1&lt;DEMUX_ID/&gt;a/b&lt;TOPIC_END/&gt;DA=1,DLO=1 gives demux id d1, topic a/b,
        /// receive-all-deliver-to-one and LocalDispatchOnly. Only the value 1 turns an option on.
        /// </summary>
        private void _BuildTopicFromExpression(string topic, out TopicProperties topicProps, out string demuxId, out int subscribeFlags)
        {
            string[] DEMUXID_END = new string[] { "<DEMUX_ID/>" }; 
            string[] TOPIC_END = new string[] { "<TOPIC_END/>" }; //java topic syntax
            string[] DA_FLAG = new string[] { "DA=" };
            string[] DLO_FLAG = new string[] { "DLO=" };
            string[] FLAG_SEP = new string[] { "," };
            
            //variables to check it further for flag logic
            demuxId = "";
            subscribeFlags = 0;
            topicProps = new TopicProperties();

            //for to parse object
            string[] parts;
            
            //temp string for our logic here
            string topicString = topic;

            //initial demux check
            if (topicString.IndexOf(DEMUXID_END[0]) != -1)
            {
                parts = topicString.Split(DEMUXID_END, System.StringSplitOptions.RemoveEmptyEntries);
                // A demux marker with nothing after it leaves one part and throws.
                if (parts.Length != 2)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Invalid Topic format for: {0}.  Following DEMUXID_END split, length 2.  Length is {1}", topic, parts.Length);
                    throw new ArgumentException(s.ToString());
                }

                demuxId = parts[0];
                topicString = parts[1];
            }

            //since above might have taken demuxstring, check if we have left need to split with topic end
            

            //x=0, doesn't need to split with topic end becuase we don't have topic style syntax like DA=1
            if (topicString.IndexOf(TOPIC_END[0]) == -1)
            {
                //then what is left is just the topic string
                topicProps.Topic= topicString;
            }

                //x > 0, we have topic end
            else
            {
                parts = topicString.Split(TOPIC_END, System.StringSplitOptions.RemoveEmptyEntries);

                //where x=1, we have topic end split because is in topic style syntax, but none of those options are specified
                if (parts.Length == 1)
                {
                    topicProps.Topic = parts[0];
                }

                    //x=2, means we need to figure out what is to the left of the topic end is
                else if (parts.Length == 2)
                {
                    topicProps.Topic = parts[0];
                    topicString = parts[1];

                    //split into the different parts
                    parts = topicString.Split(FLAG_SEP, System.StringSplitOptions.RemoveEmptyEntries);

                    //iterate though the different flags and figure out where they belong
                    foreach (string part in parts)
                    {
                        //we have a DA flag
                        if (part.IndexOf(DA_FLAG[0]) != -1)
                        {
                            //split it down further
                            parts = part.Split(DA_FLAG, System.StringSplitOptions.RemoveEmptyEntries);
                            // DA= with no value splits into zero parts and throws. Reassigning
                            // parts here does not disturb the foreach, which keeps enumerating the
                            // array it started with.
                            if(parts.Length != 1)
                            {
                                StringBuilder s = new StringBuilder();
                                s.AppendFormat("Invalid Topic format for: {0}.  DA flag not understood.", topic);
                                throw new ArgumentException(s.ToString());
                            }

                            //once we've made sure the syntax is okay, now we may use it
                            if (parts[0] == "1")
                            {
                                topicProps.IsReceiveAllDeliverToOne= true;
                            }
                        }

                        //we have a DLO flag
                        if (part.IndexOf(DLO_FLAG[0]) != -1)
                        {
                            //split it down further
                            parts = part.Split(DLO_FLAG, System.StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length != 1)
                            {
                                StringBuilder s = new StringBuilder();
                                s.AppendFormat("Invalid Topic format for: {0}.  DLO flag not understood.", topic);
                                throw new ArgumentException(s.ToString());
                            }

                            //once we've re-assured ourselves the syntax is good, now we can use it
                            if (parts[0] == "1")
                            {
                                subscribeFlags |= SubscribeFlag.LocalDispatchOnly;
                            }
                        }
                    }
                }

                    //x=other, something wrong
                else
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Invalid Topic format for: {0}.  Following TOPIC_END split, length not 1 or 2.  Length is {1}", topic, parts.Length);
                    throw new ArgumentException(s.ToString());
                }
            }            
        }

        /// <summary>
        /// Splits at the first '=', so later '=' characters stay in the namespace. For example,
        /// p=a=b maps p to a=b. A repeated prefix keeps the last value.
        /// </summary>
        private void _ExtractPrefixAndNamespace(string fullNsStr, IDictionary<string,string> nsList)
        { 
            int c = fullNsStr.IndexOf('=');
            if (c == -1)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("Error parsing namespace: {0}. Invalid format.  Missing '='", fullNsStr);
                throw new ArgumentException(s.ToString());
            }

            nsList[fullNsStr.Substring(0, c)] = fullNsStr.Substring(c+1);
        }

        /// <summary>
        /// Copies one message's content and the client's publish settings onto a reusable message.
        /// Fields are set only when they have a value or differ from the default, so a reused
        /// message relies on ResetMsg to clear what an earlier send set.
        /// </summary>
        private void _BuildMsg(IMessage msg, MsgProperties msgProps)
        {
            if (msgProps.XmlPayload != null)
            {
                msg.XmlContent = msgProps.XmlPayload;
            }
            if (msgProps.Attachment != null)
            {
                msg.BinaryAttachment = msgProps.Attachment;
            }

            //UD always uses what we have stored in our client buffer because
            //user set UD option will take precedence over the -ud, so stat always uses the static UD as
            //the check
            if (m_txStatsProps.WantUDCheck)
            {
                msg.UserData = UserData;
            }

            // Requires UpdatePublishProps to have set m_pubProps.
            msg.DeliveryMode = m_pubProps.MsgType;
            if (msgProps.Topic != null)
            {
                msg.Destination = msgProps.Topic;
            }
            else if (msgProps.Queue != null)
            {
                msg.Destination = msgProps.Queue;
            }
            
            if (m_pubProps.UserCos != UserCos.COS_1)
            {
                msg.UserCos = m_pubProps.UserCos;
            }
            if (m_pubProps.PubToOne)
            {
                msg.DeliverToOne = m_pubProps.PubToOne;
            }
            if (m_pubProps.DMQEligible)
            {
                msg.DMQEligible = m_pubProps.DMQEligible;
            }
            if (m_pubProps.TTL >= 0)
            {
                msg.TimeToLive = m_pubProps.TTL;
            }
            if (m_pubProps.Eliding)
            {
                msg.ElidingEligible = m_pubProps.Eliding;
            }

            // For non-direct messages, the correlation key is the tool-data message id, which
            // _HandleSessionEvent reads back from ack and nack events.
            if (m_pubProps.MsgType != MessageDeliveryMode.Direct)
            {
                msg.AckImmediately = msgProps.ADAckImmediately;
                if (msgProps.ToolData.HasMsgId()) {
                    msg.CorrelationKey = msgProps.ToolData.MsgId;
                }
            }

            // In user-property mode, SetToolDataAsProperties writes the partition key instead.
            if (msgProps.PartitionKey != null && !m_wantUserPropToolData)  // Not a string property area, add it
            {
                msg.CreateUserPropertyMap();
                msg.UserPropertyMap.AddString("JMSXGroupID", msgProps.PartitionKey);
            }

        }

        /// <summary>
        /// Ties a flow handle to the status that flow events update; the owning map supplies the
        /// endpoint name.
        /// </summary>
        private class FlowData
        {
            public FlowData()
            {
                this.m_flowHandle = null;
                this.m_client = null;
                this.m_flowStatus = new FlowStatus();
            }
            public FlowData(CscsmpClient client)
            {
                this.m_flowHandle = null;
                this.m_client = client;
                this.m_flowStatus = new FlowStatus();
            }
            public CscsmpClient Client { get { return m_client; } set { m_client = value; } }
            public FlowStatus FlowStatus { get { return m_flowStatus; } set { m_flowStatus = value; } }
            public IFlow FlowHandle { get { return m_flowHandle; } set { m_flowHandle = value; } }

            private IFlow m_flowHandle;
            private CscsmpClient m_client;
            private FlowStatus m_flowStatus;
        }

        /// <summary>
        /// Holds dispatch targets for one demux id, keyed by topic name. SetDispatchTarget uses
        /// Add, so a repeated topic name throws ArgumentException; callers check GetDispatchTarget
        /// first.
        /// </summary>
        private class DemuxData
        {
            public DemuxData()
            {
                m_demuxId = "";
                m_client = null;
                m_targets = new Dictionary<string, IDispatchTarget>();
            }
            public string DemuxId { get { return m_demuxId; } set { m_demuxId = value; } }
            public CscsmpClient Client { get { return m_client; } set { m_client = value; } }
            public void SetDispatchTarget(string topic, IDispatchTarget value)
            {
                m_targets.Add(topic, value);
            }
            public IDispatchTarget GetDispatchTarget(string topic)
            {
                if (m_targets.ContainsKey(topic))
                {
                    return m_targets[topic];
                }
                return null;
            }

            /// <summary>
            /// Processes the message into the client's main stats and shared tool data, then counts
            /// it under this demux id. The message is disposed only if processing did not throw.
            /// </summary>
            public void HandleMessageEvent(object sender, MessageEventArgs args)
            {
                m_client._ProcessMessage(args.Message, m_client.Stats, m_client.RxToolData);
                m_client.Stats.IncDemuxStats(m_demuxId);
                args.Message.Dispose();
            }

            private string m_demuxId;
            private CscsmpClient m_client;
            private Dictionary<string, IDispatchTarget> m_targets;
        }

        /// <summary>
        /// Transacted Session properties, handlers, and strings
        /// </summary>
        private class ClientTransactedSession
        {
            /// <summary>
            /// Counters used by OnMessage and the idle timer: messages received, commits made, the
            /// count at the last timer tick and the count at the last commit attempt.
            /// </summary>
            CscsmpClient m_client;
            ITransactedSession m_transactedSession;
            long m_transactionSize;
            long m_numMsgsRecv;
            int m_numCommits;
            int m_rollbackInterval;

            long m_prevNumMsgsRecv;
            long m_numMsgsOnCommit;

            PerfStats m_perfStats;
            ToolData m_toolData;

            System.Timers.Timer m_timer;
            /// <summary>
            /// The idle-commit timer starts only when both the idle time and the transaction size
            /// are above 0. Reading client.RxStats here also rebuilds the client's totals.
            /// </summary>
            public ClientTransactedSession(CscsmpClient client, long transactionSize, int rollbackInterval, int transactionIdleTime)
            {
                m_client = client;
                m_transactionSize = transactionSize;
                m_rollbackInterval = rollbackInterval;
                m_perfStats = new PerfStats();
                m_perfStats.Configure(client.RxStats);
                m_toolData = new ToolData();
                if ((transactionIdleTime > 0) && (transactionSize > 0))
                {
                    m_timer = new System.Timers.Timer(transactionIdleTime);
                    m_timer.Elapsed += new System.Timers.ElapsedEventHandler(TimedCommitHandler);
                    m_timer.Start();
                }
            }
            public ITransactedSession TransactedSession { get { return m_transactedSession; } set { m_transactedSession = value; } }
            public PerfStats RxPerfStats { get { return m_perfStats; } }
            public ToolData RxToolData { get { return m_toolData; } }

            /// <summary>
            /// Commits every transactionSize messages, and every rollbackInterval-th commit becomes
            /// a rollback. With size 10 and interval 3, messages 10 and 20 commit, 30 rolls back,
            /// and 60 rolls back again.
            /// </summary>
            public void OnMessage()
            {
                m_numMsgsRecv++;
                if ((m_transactionSize > 0) && (m_numMsgsRecv > 0) && (m_numMsgsRecv % m_transactionSize == 0))
                {
                    m_numCommits++;
                    if (m_rollbackInterval > 0 && (m_numCommits % m_rollbackInterval) == 0)
                        Rollback();
                    else
                        Commit();
                }
            }
            public void OnException(Exception e)
            {
            }
            public void Commit()
            {
                Commit(false);
            }
            public void Rollback()
            {
                Commit(true);
            }

            /// <summary>
            /// Records the message count before trying, so the idle timer will not retry the same
            /// count even if this attempt fails. Stats are committed or rolled back only after the
            /// API call succeeds.
            /// </summary>
            public void Commit(bool wantRollback)
            {
                m_numMsgsOnCommit = m_numMsgsRecv;
                try
                {
                    ReturnCode csmpRc;
                    if (wantRollback)
                    {
                        csmpRc = TransactedSession.Rollback();
                    }
                    else
                    {
                        csmpRc = TransactedSession.Commit();
                    }

                    // A non-OK return goes through HandleErrorWithException, which throws an
                    // ApplicationException that the catch below does not handle.
                    if (csmpRc != ReturnCode.TALVOVIO_OK)
                    {
                        m_client.HandleErrorWithException(csmpRc);
                    }

                    if (wantRollback)
                    {
                        m_perfStats.Rollback();
                    }
                    else
                    {
                        m_perfStats.Commit();
                    }
                }
                catch (OperationErrorException e)
                {
                    // HandleErrorWithException records the last SDK error and throws an
                    // ApplicationException in place of the API exception.
                    m_client.HandleErrorWithException(e.ReturnCode);
                    throw e;
                }
            }

            /// <summary>
            /// Stops the idle timer before disposing the transacted session, so no timed commit
            /// starts on a disposed session.
            /// </summary>
            public void Close()
            {
                if (m_timer != null)
                    m_timer.Stop();
                TransactedSession.Dispose();
            }
            
            /// <summary>
            /// Runs on the timer thread each idle period. It commits when no message arrived since
            /// the previous tick and messages arrived since the last commit. For example, counts 15
            /// then 15 with the last commit at 10 trigger a commit on the second tick.
            /// </summary>
            protected void TimedCommitHandler(Object sender, EventArgs e)
            {
                if (m_numMsgsRecv == m_prevNumMsgsRecv && m_numMsgsRecv != m_numMsgsOnCommit)
                {
                    try
                    {
                        Commit();
                    }
                    catch (Exception ex)
                    {
                        OnException(ex);
                        throw ex;
                    }
                }
                m_prevNumMsgsRecv = m_numMsgsRecv;
            }
        }
    }
}
