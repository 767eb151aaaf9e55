/*
 * Builds a fixed set of messaging clients for a performance tool and sends each control,
 * subscription, publish and stats call to one client or to all of them. The constructor creates
 * the clients and their contexts. For each client it also creates a group of publisher threads,
 * one cache thread and one queue-browser thread, kept in parallel lists whose positions line up
 * with the client index. Callers connect, start and stop the worker thread groups through the
 * Start/Stop pairs, read stats, then disconnect and dispose. Start, stop, connect and disconnect
 * block by polling every 100 ms, and three flags record which thread groups must be stopped before
 * they can start again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config;
using BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils;
using System.Threading;
using BrireRen.Talvovio.Messaging.Cache;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core
{
    /// <summary>
    /// No locks are taken anywhere in the class. The lists are filled once in the constructor and
    /// only iterated or indexed afterwards. The worker threads report their progress through
    /// properties that the Is*, _Done* and time helpers poll from the caller's thread.
    /// </summary>
    public class PerfClientCollection : IDisposable
    {
        /// <summary>
        /// Passed as clientIndex to mean every client. Valid single-client indexes run from 0 to
        /// NumClients - 1. In methods without a range check, any other negative value goes to the
        /// list indexer.
        /// </summary>
        public static readonly Int32 ALL_CLIENTS_INDEX = -1;
        public static readonly Int32 MAX_PUB_WIN_SIZE = 50;  

        /// <summary>
        /// Holds one shared context when WantContextPerClient is false, otherwise one context per
        /// client in client order. Dispose disposes these only after all clients, because the
        /// clients were created on them.
        /// </summary>
        private List<IContext> m_contextList;
        /// <summary>
        /// Clients in creation order. Position i is client index i, while the client object itself
        /// is given the 1-based id i + 1, so index 0 is client id 1.
        /// </summary>
        private List<CscsmpClient> m_clientList;
        /// <summary>
        /// Publisher threads are grouped by client. Client i owns positions i * NumPubsPerClient
        /// through i * NumPubsPerClient + NumPubsPerClient - 1. With 3 publishers per client,
        /// client 2 owns positions 6, 7 and 8. ResetStats and GetTxStats rely on this layout.
        /// </summary>
        private List<PubThread> m_pubThreadsList;
        /// <summary>
        /// One cache thread per client, at the same position as its client, so
        /// m_cacheThreadsList[i] belongs to m_clientList[i].
        /// </summary>
        private List<CacheThread> m_cacheThreadsList;
        /// <summary>
        /// One queue-browser thread per client, aligned with m_clientList the same way as the cache
        /// threads.
        /// </summary>
        private List<QueueBrowserThread> m_browserThreadsList;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Supplies the client count, publishers per client, the context mode and the
        /// smooth-publish setting. It is read in the constructor and again by the publish and stats
        /// code.
        /// </summary>
        private ClientProperties m_clientProps;
        /// <summary>
        /// Latency bucket count, granularity and warmup used for each client's receive stats and
        /// for the aggregate that GetRxStats builds.
        /// </summary>
        private StatsProperties m_rxStatsProps;

        /// <summary>
        /// Set after a publish run has started and cleared only by StopPublishing. While it is set,
        /// StartPublishing and PublishMsg refuse to run, even if every publisher thread has already
        /// finished on its own.
        /// </summary>
        private bool m_stopPubRequired;
        /// <summary>
        /// Same rule for the cache threads: StartCacheRequesting sets it, StopCacheRequesting
        /// clears it, and a new start is refused while it is set.
        /// </summary>
        private bool m_stopCacheRequired;
        /// <summary>
        /// Same rule for the browser threads: StartQueueBrowsing sets it, StopQueueBrowsing clears
        /// it, and a new start is refused while it is set.
        /// </summary>
        private bool m_stopBrowseRequired;

        /// <summary>
        /// Builds everything up front; nothing is connected and no thread is started here. For each
        /// client the order is: optional new context, the client, its publisher threads, one cache
        /// thread, one browser thread. This order produces the aligned list positions the rest of
        /// the class indexes by. With NumClients 0 the lists stay empty, but a shared context is
        /// still created when WantContextPerClient is false.
        /// </summary>
        public PerfClientCollection(ClientProperties clientProps, StatsProperties statsProps)
        {
            m_clientList = new List<CscsmpClient>();
            m_pubThreadsList = new List<PubThread>();
            m_cacheThreadsList = new List<CacheThread>();
            m_browserThreadsList = new List<QueueBrowserThread>();
            m_contextList = new List<IContext>();

            m_clientProps = clientProps;
            m_rxStatsProps = statsProps;

            // When contexts are shared this keeps the one shared context for the whole loop.
            // Otherwise it is replaced at the start of each iteration by that client's own
            // context.
            IContext ctx = null;

            // The shared context is created before any client, so every client in the loop is
            // built on the same context.
            if (!m_clientProps.WantContextPerClient)
            {
                ContextProperties contextProps = new ContextProperties();
                ctx = ContextFactory.Instance.CreateContext(contextProps, null);                
                m_contextList.Add(ctx);
            }
            
            for (int clientIndex = 0; clientIndex < m_clientProps.NumClients; clientIndex++)
            {
                if (m_clientProps.WantContextPerClient)
                {
                    // A fresh context for this client only. It is added to m_contextList in the
                    // same order as the client that uses it.
                    ContextProperties contextProps = new ContextProperties();                    
                    ctx = ContextFactory.Instance.CreateContext(contextProps, null);
                    m_contextList.Add(ctx);
                }

                // Each client gets its own PerfStats, named from the 1-based id and built with the
                // receive latency settings and the high-resolution counter frequency. The
                // statsProps object itself is also passed to the client.
                CscsmpClient cscsmpClient = new CscsmpClient(clientIndex + 1, m_clientProps, 
                                                             new PerfStats(m_clientProps.GenerateClientIdStr(clientIndex + 1), 
                                                                           m_rxStatsProps.LatencyNumBuckets, 
                                                                           m_rxStatsProps.LatencyGranularity, 
                                                                           m_rxStatsProps.LatencyWarmupInSec, 
                                                                           HighResolutionCounter.Frequency),
                                                             statsProps, ctx);
                m_clientList.Add(cscsmpClient);

                // NumPubsPerClient threads are appended for this client, index 0 upward. This
                // keeps the contiguous grouping that ResetStats and GetTxStats recover by
                // multiplication and division.
                for (int index = 0; index < m_clientProps.NumPubsPerClient; ++index)
                {
                    m_pubThreadsList.Add(new PubThread(cscsmpClient, index));
                }

                // Exactly one cache thread and one browser thread per client, whatever the
                // publisher count is.
                m_cacheThreadsList.Add(new CacheThread(cscsmpClient));
                m_browserThreadsList.Add(new QueueBrowserThread(cscsmpClient));
            }
        }

        #region Destructor related
        /// <summary>
        /// Main IDispose method 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);                
                
            // After an explicit Dispose the finalizer would only call Dispose(false), which does
            // nothing, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose parameterised method
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // The finalizer (disposing false) leaves the threads, clients and contexts alone:
            // they are managed objects that may already be finalized, and stopping waits.
            if (!disposing)
            {
                return;
            }

            // Order matters. Worker threads are stopped before the sessions they use are
            // disconnected, and clients are disposed before the contexts they were created on. An
            // exception while stopping or disconnecting is logged and the clients and contexts are
            // still disposed; one while disposing ends the sequence and is only logged.
            try
            {
                // Browsers, then cache threads, then publishers are stopped. Each stop waits up to
                // about 3 minutes and throws if threads are still active; the throw skips the rest
                // of this block, including Disconnect.
                this.StopQueueBrowsing();
                this.StopCacheRequesting();
                this.StopPublishing();

                // Disconnect returns at once unless every client is connected. Otherwise it waits
                // up to about 10 seconds before throwing.
                this.Disconnect();
            }
            catch (Exception ex)
            {
                logger.Error("Exception in destroy:", ex);
            }

            try
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.Dispose();
                }

                foreach (IContext ctx in m_contextList)
                {
                    ctx.Dispose();
                }
                                               
            }
            catch (Exception ex)
            {
                logger.Error("Exception in destroy:", ex);            
            }            

        }

        /// <summary>
        /// Destroyer
        /// </summary>
        ~PerfClientCollection()
        {                                    
            // Dispose(false) skips the shutdown sequence; only Dispose runs it.
            Dispose(false);
        }
        #endregion


        #region public methods


        //------------------------
        // Connectivity API
        //------------------------

        public void Connect()
        {
            // Returns at once when every client already reports connected, which also covers an
            // empty client list. Otherwise every client is asked to connect, including any already
            // connected, and the method polls until all of them report connected.
            logger.Debug("PerfClientCollection: Connecting data channels");

            if (this.IsConnected())
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PerfClientCollection: Already connected.  Returning");
                }

                return;
            }       

            foreach (CscsmpClient client in m_clientList)
            {
                client.Connect();
            }

            // 1800 polls of 100 ms give a limit of about 180 s, the 3 minutes in the error
            // message. The counter reaching 0 means the limit ran out.
            int counter = 1800;
            while (!this.IsConnected() && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }                        

            if (counter == 0)
            {
                throw new ApplicationException("Clients did not startup within 3 min.");
            }

            // Capabilities are read from the first client only. A missing key in the returned
            // dictionary throws KeyNotFoundException, which the catch below logs at Info, so a
            // failed capability lookup never makes Connect fail.
            try
            {
                //  m_clientList[0] shall be enough (Do not query all clients)

                System.Collections.Generic.Dictionary<string, string> rtrCapabilities = m_clientList[0].GetRtrCapabilities();

                StringBuilder rtrCapabilitiesStr = new StringBuilder();
                // The six capability values are looked up by the enum names as strings, in the
                // fixed order of the printed labels.
                rtrCapabilitiesStr.AppendFormat(
                            "(PFG={0}, SFG={1}, TEMP={2}, JNDI={3}, Z={4}, XPE={5})",
                            rtrCapabilities[CapabilityType.CAPABILITY_PERSISTENCE.ToString()],
                            rtrCapabilities[CapabilityType.CAPABILITY_DURABILITY.ToString()],
                            rtrCapabilities[CapabilityType.CAPABILITY_TEMP_ENDPOINTS.ToString()],
                            rtrCapabilities[CapabilityType.CAPABILITY_JNDI.ToString()],
                            rtrCapabilities[CapabilityType.CAPABILITY_ZIPPY_XML.ToString()],
                            rtrCapabilities[CapabilityType.CAPABILITY_XPE_SUBSCRIPTIONS.ToString()]);

                // A successful lookup is logged at Warn level, while a failed one is logged at
                // Info.
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Router capabilities: " + rtrCapabilitiesStr.ToString());
                }
            }
            catch (Exception ex)
            {
                logger.Info("Router capabilities: Unavailable due to: " + ex.ToString());
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Clients connected ok");
            }            
        }

        public void Disconnect()
        {
            // Returns early unless every client is connected. If even one client is already down,
            // no client is asked to disconnect.
            if (!this.IsConnected())
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PerfClientCollection: Clients already stopped. Returning");
                }

                return;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Disconnecting clients");
            }

            foreach (CscsmpClient client in m_clientList)
            {
                client.Disconnect();
            }

            // 100 polls of 100 ms allow about 10 s, much shorter than the connect limit. The loop
            // ends as soon as any one client reports not connected, because IsConnected is false
            // from then on.
            int counter = 100;
            while (this.IsConnected() && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }  
            
            if (counter == 0)
            {
                throw new ApplicationException("Clients did not disconnect in time.");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Clients disconnected ok.");
            }
        }

        /// <summary>
        /// True only when every client reports connected. The scan stops at the first client that
        /// is not connected, and an empty list counts as connected.
        /// </summary>
        public Boolean IsConnected()
        {
            Boolean isConnected = true;
            foreach (CscsmpClient client in m_clientList)
            {
                if (!client.IsConnected)
                {
                    isConnected = false;
                    break;
                }
            }

            return isConnected;
        }

        //------------------------
        // Control flow APIs
        //------------------------
        
        /// <summary>
        /// 
        /// API to start data flow on Brararia session
        /// </summary>
        public void StartData()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Starting data flows.");
            }

            // Clients are started in list order. If one throws, later clients are not started,
            // earlier ones keep their data running, and the cause is wrapped in an
            // ApplicationException.
            try
            {
                foreach (CscsmpClient cs in m_clientList)
                {
                    cs.StartData();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while starting data on clients", ex);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Clients started ok");
            }
        }

        /// <summary>
        /// API to stop the subscriber flow
        /// </summary>
        public void StopData()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: stopping data on clients");
            }

            // Clients are stopped in list order. A throw leaves the later clients running and is
            // wrapped in an ApplicationException carrying the original as InnerException.
            try
            {
                foreach (CscsmpClient cs in m_clientList)
                {
                    cs.StopData();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while stopping data on clients", ex);
            }            
            

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PerfClientCollection: Clients stopped ok.");
            }
        }

        /// <summary>
        /// API to post channel state
        /// </summary>
        /// <returns></returns>
        public string GetChannelState()
        {            
            // A Connected client wins and ends the scan. Otherwise the last Connecting or
            // Reconnecting client seen decides the result. If no client is in any of these states,
            // the initial Disconnected is returned. The result is the lower-cased enum name.
            CscsmpClient.ClientStateType overallState = CscsmpClient.ClientStateType.Disconnected;

            //Give precedence to connected states over disconnected states            
            foreach (CscsmpClient cs in m_clientList)
            {
                // With clients in the states Reconnecting, Disconnected and Connecting the result
                // is "connecting". With Connecting followed by Connected it is "connected".
                CscsmpClient.ClientStateType state = cs.ClientState;
                if (state == CscsmpClient.ClientStateType.Connecting || state == CscsmpClient.ClientStateType.Reconnecting)
                {

                    if (state != CscsmpClient.ClientStateType.Connected)
                    {
                        overallState = state;
                    }
                }
                else if (state == CscsmpClient.ClientStateType.Connected)
                {
                    overallState = state;
                    break;
                }
            }            

            // ToLower uses the current culture to lower-case the enum name.
            return overallState.ToString().ToLower();
        }

        //------------------------
        // Transaction management
        //------------------------

        public string OpenTransactedSession(Int32 clientIndex, Int64 transactionSize, Int32 rollbackInterval, Int32 transactionIdleTime)
        {
            // Returns an empty string instead of a session name when any client is not connected;
            // no exception is raised in that case.
            if (!IsConnected())
            {
                logger.Info("Called OpenTransactedSession, clients are not connected.  Returning.");
                return "";
            }

            // Unlike the methods that fan out, this one checks the index first, so
            // ALL_CLIENTS_INDEX is rejected here. The message shows the valid range, for example
            // "Range (0-3)" for four clients.
            if (clientIndex < 0 || clientIndex >= m_clientList.Count)
            {
                StringBuilder errorDesc = new StringBuilder();
                errorDesc.Append("PerfClientCollection: Client Index out of range.  Range (0-");
                errorDesc.Append(m_clientList.Count - 1);
                errorDesc.Append("), Index used: ");
                errorDesc.Append(clientIndex);

                throw new ApplicationException(errorDesc.ToString());
            }
                        
            // Returns the name the client gives the new session. CommitTransaction and
            // CloseTransactedSession take that name together with the same client index.
            return m_clientList[clientIndex].OpenTransactedSession(transactionSize, rollbackInterval, transactionIdleTime);
        }

        public void CloseTransactedSession(String sessionName, Int32 clientIndex)
        {
            // No connection check here, only the index range check, so -1 and indexes past the end
            // are rejected with an ApplicationException.
            if (clientIndex < 0 || clientIndex >= m_clientList.Count)
            {
                StringBuilder errorDesc = new StringBuilder();
                errorDesc.Append("PerfClientCollection: Client Index out of range.  Range (0-");
                errorDesc.Append(m_clientList.Count - 1);
                errorDesc.Append("), Index used: ");
                errorDesc.Append(clientIndex);

                throw new ApplicationException(errorDesc.ToString());
            }
                        
            m_clientList[clientIndex].CloseTransactedSession(sessionName);            
        }

        public void CloseAllTransactedSessions()
        {
            // Closes the transacted sessions on every client.
            CloseAllTransactedSessions(ALL_CLIENTS_INDEX);
        }

        public void CloseAllTransactedSessions(Int32 clientIndex)
        {
            // Any index other than -1 goes straight to the list indexer, so an out-of-range value
            // surfaces as ArgumentOutOfRangeException instead of the ApplicationException used by
            // the range-checked methods. The other fan-out methods below behave the same way.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient cs in m_clientList)
                {                    
                    cs.CloseAllTransactedSessions();
                }
            }
            else
            {                
                m_clientList[clientIndex].CloseAllTransactedSessions();
            }
        }

        public void CommitTransaction(String sessionName, Boolean wantRollback, Int32 clientIndex)
        {
            // The index is range-checked before wantRollback and the session name are passed to
            // that client.
            if (clientIndex < 0 || clientIndex >= m_clientList.Count)
            {
                StringBuilder errorDesc = new StringBuilder();
                errorDesc.Append("PerfClientCollection: Client Index out of range.  Range (0-");
                errorDesc.Append(m_clientList.Count - 1);
                errorDesc.Append("), Index used: ");
                errorDesc.Append(clientIndex);

                throw new ApplicationException(errorDesc.ToString());
            }           

            m_clientList[clientIndex].CommitTransaction(sessionName, wantRollback);
        }

        //------------------------
        // Topic/Queue Management            
        //------------------------

        public void SubscriptionUpdate(List<String> xpeList, Boolean isAdding, String clientName, Utils.DataTypes.SubscriptionType subscriptionType)
        {
            // Applies the subscription change to every client.
            SubscriptionUpdate(xpeList, isAdding, clientName, subscriptionType, ALL_CLIENTS_INDEX);
        }

        public void SubscriptionUpdate(List<String> xpeList, Boolean isAdding, String clientName, Utils.DataTypes.SubscriptionType subscriptionType, Int32 clientIndex)
        {
            // The same list objects are handed to every client in turn, so with several clients
            // each subscription is added or removed once per client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.SubscriptionUpdate(xpeList, isAdding, clientName, subscriptionType);
                }
            }
            else
            {
                m_clientList[clientIndex].SubscriptionUpdate(xpeList, isAdding, clientName, subscriptionType);
            }
        }

        public void TopicUpdate(List<String> dteList,
                                List<String> topicList,
                                List<String> selectorList,
                                Boolean isAdding,
                                Boolean unsubscribe,
                                Boolean noLocal,
                                Boolean wantActiveFlowIndication,
                                String transactedSessionName,
                                Int32 flowReconnectAttempts,
                                Int32 flowReconnectIntervalInMsecs,
                                Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId)
        {
            // Applies the topic change to every client.
            TopicUpdate(dteList, topicList, selectorList, isAdding, unsubscribe, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId, ALL_CLIENTS_INDEX);
        }

        public void TopicUpdate(List<String> dteList,
                                List<String> topicList,
                                List<String> selectorList,
                                Boolean isAdding,
                                Boolean unsubscribe,
                                Boolean noLocal,
                                Boolean wantActiveFlowIndication,
                                String transactedSessionName,
                                Int32 flowReconnectAttempts,
                                Int32 flowReconnectIntervalInMsecs,
                                Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId,
                                Int32 clientIndex)
        {
            // Every client receives identical arguments, including the transacted session name and
            // replay settings, so each topic is handled once per client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.TopicUpdate(dteList, topicList, selectorList, isAdding, unsubscribe, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId);
                }
            }
            else
            {
                m_clientList[clientIndex].TopicUpdate(dteList, topicList, selectorList, isAdding, unsubscribe, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId);
            }
        }
        
        public void QueueUpdate(List<String> queueList,
                                List<String> selectorList,
                                Boolean isAdding,
                                Boolean noLocal,
                                Boolean wantActiveFlowIndication,
                                String transactedSessionName,
                                Int32 flowReconnectAttempts,
                                Int32 flowReconnectIntervalInMsecs,
                                Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId)
        {
            // Applies the queue change to every client.
            QueueUpdate(queueList, selectorList, isAdding, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId, ALL_CLIENTS_INDEX);
        }

        public void QueueUpdate(List<String> queueList,
                                List<String> selectorList,
                                Boolean isAdding,
                                Boolean noLocal,
                                Boolean wantActiveFlowIndication,
                                String transactedSessionName,
                                Int32 flowReconnectAttempts,
                                Int32 flowReconnectIntervalInMsecs,
                                Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId,
                                Int32 clientIndex)
        {
            // Every client receives identical arguments, so with several clients each queue is
            // handled once per client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.QueueUpdate(queueList, selectorList, isAdding, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId);
                }
            }
            else
            {
                m_clientList[clientIndex].QueueUpdate(queueList, selectorList, isAdding, noLocal, wantActiveFlowIndication, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId);
            }
        }

        public List<String> TempEndpointUpdate(Boolean isTopic,
                                               Int32 numEndpoints,
                                               List<String> topicsList,
                                               List<String> selectorsList,
                                               Int32 maxMsgSize,
                                               Int32 quota,
                                               EndpointProperties.EndpointPermission? permission,
                                               Int32 respectTTL,
                                               Boolean noLocal,
                                               Boolean wantActiveFlowIndication,
                                               EndpointProperties.EndpointDiscardBehavior? discardNotifySender,
                                               Int32 maxMsgRedelivery,
                                               String transactedSessionName,
                                               Int32 flowReconnectAttempts,
                                               Int32 flowReconnectIntervalInMsecs,
                                               Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId)
        {
            // Creates temporary endpoints on every client and returns all their names.
            return TempEndpointUpdate(isTopic, numEndpoints, topicsList, selectorsList, maxMsgSize, quota, permission, respectTTL, noLocal, wantActiveFlowIndication, discardNotifySender, maxMsgRedelivery, transactedSessionName, flowReconnectAttempts, flowReconnectIntervalInMsecs, wantReplay, wantReplayFromDate, wantReplayFromMsgId, ALL_CLIENTS_INDEX);
        }

        public List<String> TempEndpointUpdate(Boolean isTopic,
                                               Int32 numEndpoints,
                                               List<String> topicsList,
                                               List<String> selectorsList,
                                               Int32 maxMsgSize,
                                               Int32 quota,
                                               EndpointProperties.EndpointPermission? permission,
                                               Int32 respectTTL,
                                               Boolean noLocal,
                                               Boolean wantActiveFlowIndication,
                                               EndpointProperties.EndpointDiscardBehavior? discardNotifySender,
                                               Int32 maxMsgRedelivery,
                                               String transactedSessionName,
                                               Int32 flowReconnectAttempts,
                                               Int32 flowReconnectIntervalInMsecs,
                                               Boolean wantReplay, String wantReplayFromDate, String wantReplayFromMsgId,
                                               Int32 clientIndex)
        {
            // Holds the names every targeted client returns, appended in client order.
            List<String> endpointList = new List<string>();            

            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach(CscsmpClient client in m_clientList)
                {
                    endpointList.AddRange(client.TempEndpointUpdate(isTopic,
                                                                    numEndpoints,
                                                                    topicsList,
                                                                    selectorsList,
                                                                    maxMsgSize,
                                                                    quota,
                                                                    permission,
                                                                    respectTTL,
                                                                    noLocal,
                                                                    wantActiveFlowIndication,
                                                                    discardNotifySender,
                                                                    maxMsgRedelivery,
                                                                    transactedSessionName,
                                                                    flowReconnectAttempts,
                                                                    flowReconnectIntervalInMsecs,
                                                                    wantReplay, wantReplayFromDate, wantReplayFromMsgId));
                }                
            }
            else
            {
                endpointList.AddRange(m_clientList[clientIndex].TempEndpointUpdate(isTopic,
                                                                                   numEndpoints,
                                                                                   topicsList,
                                                                                   selectorsList,
                                                                                   maxMsgSize,
                                                                                   quota,
                                                                                   permission,
                                                                                   respectTTL,
                                                                                   noLocal,
                                                                                   wantActiveFlowIndication,
                                                                                   discardNotifySender,
                                                                                   maxMsgRedelivery,
                                                                                   transactedSessionName,
                                                                                   flowReconnectAttempts,
                                                                                   flowReconnectIntervalInMsecs,
                                                                                   wantReplay, wantReplayFromDate, wantReplayFromMsgId));                
            }
          
            

            // Topic mapping runs only for queues (isTopic false) with a non-empty topic list. Each
            // returned queue is passed to MapTopics with the same clientIndex. Under
            // ALL_CLIENTS_INDEX every client therefore maps the topics onto every queue, including
            // queues other clients created. Example: 2 clients each returning 3 queues give 6
            // names and 12 client-level MapTopics calls.
            if (!isTopic && (topicsList != null && topicsList.Count > 0))
            {
                // Map Topics
                foreach (String endpoint in endpointList)
                {
                    MapTopics(endpoint, topicsList, true, clientIndex);
                }
            }

            // The combined list is returned even when it is empty.
            return endpointList;
        }

        public FlowStatus GetFlowStatus(String epName, Utils.DataTypes.EndpointType epType, Int32 clientIndex)
        {
            FlowStatus flowStatus = null;
            // Only one client can answer, so -1 is rejected before the range check. flowStatus
            // starts as null, but every path either throws or assigns it.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                throw new ApplicationException("PerfClientCollection: GetFlowStatus only available on specific client index.  Not ALL_CLIENTS_INDEX.");
            }
            else
            {
                if (clientIndex < 0 || clientIndex >= m_clientList.Count)
                {
                    StringBuilder errorDesc = new StringBuilder();

                    errorDesc.Append("PerfClientCollection: Client Index out of range.  Range (0-");
                    errorDesc.Append(m_clientList.Count - 1);
                    errorDesc.Append("), Index used: ");
                    errorDesc.Append(clientIndex);

                    throw new ApplicationException(errorDesc.ToString());
                }

                flowStatus = m_clientList[clientIndex].GetFlowStatus(epName, epType);
            }

            return flowStatus;
        }
        
        /// <summary>
        /// API to request a cache with desired properties
        /// </summary>
        public void CacheRequest(List<String> topicList, Boolean subscribe, CacheLiveDataAction liveDataAction, Boolean waitForConfirm, Int64 minSeq, Int64 maxSeq)
        {
            // Sends the cache request on every client.
            CacheRequest(topicList, subscribe, liveDataAction, waitForConfirm, minSeq, maxSeq, ALL_CLIENTS_INDEX);
        }

        public void CacheRequest(List<String> topicList, Boolean subscribe, CacheLiveDataAction liveDataAction, Boolean waitForConfirm, Int64 minSeq, Int64 maxSeq, Int32 clientIndex)
        {            
            // Each targeted client receives the same topic list, live-data action and sequence
            // bounds minSeq to maxSeq.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.CacheRequest(topicList, subscribe, liveDataAction, waitForConfirm, minSeq, maxSeq);
                }
            }
            else
            {
                m_clientList[clientIndex].CacheRequest(topicList, subscribe, liveDataAction, waitForConfirm, minSeq, maxSeq);
            }
        }

        public void CancelCacheRequests(Int32 clientIndex)
        {
            // Cancels outstanding cache requests on each targeted client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.CancelCacheRequests();
                }
            }
            else
            {
                m_clientList[clientIndex].CancelCacheRequests();
            }
        }

        public void ClearSubscriptionMemory()
        {
            // Always applies to every client; this method has no per-index form.
            foreach (CscsmpClient client in m_clientList)
            {
                client.ClearSubscriptionMemory();
            }       
        }

        /// <summary>
        /// API to provision or remove endpoints
        /// </summary>
        /// <param name="isAdding">True if arguements are to be added, false if removed</param>        
        public void EndpointProvisioning(List<String> endpointList,
                                         Boolean isTopic,
                                         Boolean isAdding,
                                         EndpointProperties.EndpointAccessType? accessType,
                                         Int32 maxMsgSize,
                                         Int32 quota,
                                         EndpointProperties.EndpointPermission? permission,                                         
                                         Int32 respectTTL,                                         
                                         EndpointProperties.EndpointDiscardBehavior? discardNotifySender,
                                         Int32 maxMsgRedelivery)
        {
            // Provisions or removes the endpoints on every client.
            EndpointProvisioning(endpointList, isTopic, isAdding, accessType, maxMsgSize, quota, permission, respectTTL, discardNotifySender, maxMsgRedelivery, ALL_CLIENTS_INDEX);
        }

        public void EndpointProvisioning(List<String> endpointList,
                                         Boolean isTopic,
                                         Boolean isAdding,
                                         EndpointProperties.EndpointAccessType? accessType,
                                         Int32 maxMsgSize,
                                         Int32 quota,
                                         EndpointProperties.EndpointPermission? permission,                                         
                                         Int32 respectTTL,                                         
                                         EndpointProperties.EndpointDiscardBehavior? discardNotifySender,
                                         Int32 maxMsgRedelivery,
                                         Int32 clientIndex)
        {
            // Every targeted client provisions or removes the same endpoint list with the same
            // properties.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.EndpointProvisioning(endpointList,
                                                isTopic,
                                                isAdding,
                                                accessType,
                                                maxMsgSize,
                                                quota,
                                                permission,
                                                respectTTL,
                                                discardNotifySender,
                                                maxMsgRedelivery);
                }
            }
            else
            {
                m_clientList[clientIndex].EndpointProvisioning(endpointList,
                                                               isTopic,
                                                               isAdding,
                                                               accessType,
                                                               maxMsgSize,
                                                               quota,
                                                               permission,
                                                               respectTTL,
                                                               discardNotifySender,
                                                               maxMsgRedelivery);
            }
        }

        /// <summary>
        /// API to unbind all temporary queues (XPE)  (subscriptions are unbinded/removed by client logic)
        /// </summary>
        public void UnbindAllTempEndpoints()
        {
            // Unbinds temporary endpoints on every client.
            UnbindAllTempEndpoints(ALL_CLIENTS_INDEX);
        }

        public void UnbindAllTempEndpoints(Int32 clientIndex)
        {
            // Each targeted client unbinds all of its own temporary endpoints.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.UnbindAllTempEndpoints();
                }
            }
            else
            {
                m_clientList[clientIndex].UnbindAllTempEndpoints();
            }
        }
        
        public void MapTopics(String queueName, List<String> topicsList, Boolean isAdding)
        {
            // Maps the topics on every client.
            MapTopics(queueName, topicsList, isAdding, ALL_CLIENTS_INDEX);
        }

        public void MapTopics(String queueName, List<String> topicsList, Boolean isAdding, Int32 clientIndex)
        {            
            // The same queue name and topic list go to each targeted client; TempEndpointUpdate
            // calls this with isAdding true.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.MapTopics(queueName, topicsList, isAdding);
                }
            }
            else
            {
                m_clientList[clientIndex].MapTopics(queueName, topicsList, isAdding);
            }
        }

        //------------------------
        // Async control
        //------------------------

        public void StartPublishing(PublishProperties publishProps, StatsProperties statsCust)
        {
            // Receives the generated message properties; the same list is then shared by every
            // publisher thread.
            List<MsgProperties> msgPropsList = new List<MsgProperties>();            

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Starting Publishers");
            }

            // Two guards apply: no publisher may be running, and the previous run must have been
            // ended with StopPublishing. A run that finished by itself still leaves
            // m_stopPubRequired set.
            if (this.IsPublishing())
            {
                throw new ApplicationException("Already publishing.  Must stop before calling start publishing.");
            }

            if (m_stopPubRequired)
            {
                throw new ApplicationException("Pubs currently stopped.  However, call to stop publishing required to be able to restart the pubs.");
            }

            // Maximum-rate publishing is rejected together with smooth publishing, or together
            // with bursts. Bursts count only when both BurstDuration and InterBurstDuration are
            // above zero.
            if (publishProps.MsgRateIsMax)
            {
                if (m_clientProps.SmoothPubCalcLat || (publishProps.BurstDuration > 0 && publishProps.InterBurstDuration > 0))
                {
                    throw new ApplicationException("Unsupported publish combination.  Cannot use message rate is max with smooth pubs or bursty pubs.");
                }
            }

            // Artificially wait 1.1 s after the last publish between burst calls

            if (publishProps.MsgType != MessageDeliveryMode.Direct && _GetLastPubTime() > DateTime.MinValue)
            {
                // Applies only to non-Direct delivery and only once some publisher has a last
                // publish time. Example: last publish at 12.500 s and now 13.000 s gives
                // shouldWait of 600 ms. Once 1.1 s has passed, shouldWait is zero or negative and
                // there is no sleep.
                TimeSpan shouldWait = _GetLastPubTime().Add(new TimeSpan(0, 0, 0, 1, 100)) - DateTime.UtcNow;

                if (shouldWait > TimeSpan.Zero)
                {
                    // The cast truncates any fractional milliseconds.
                    Thread.Sleep((Int32)shouldWait.TotalMilliseconds);
                }
            }

            // The message list is given no minimum size.
            Int32 minMsgsListSize = 0;

            // Both generators fill msgPropsList in place. Which one runs depends only on the SDM
            // check flag in the stats settings.
            if (statsCust.WantSdmCheck)
            {
                Utils.DiskUtils.GenMsgListForSdm(publishProps, msgPropsList, minMsgsListSize);
            }
            else
            {
                Utils.DiskUtils.GenMsgList(publishProps, msgPropsList, minMsgsListSize);
            }            

            // Integer division spreads the total evenly and drops the remainder. For 1000
            // messages, 3 clients and 2 publishers each: 1000 / 3 = 333, then 333 / 2 = 166 per
            // thread, 996 in total.
            Int64 numMsgsPubPerThread = publishProps.NumMsgsAcrossAllClients / m_clientProps.NumClients / m_clientProps.NumPubsPerClient;

            // When session names are given there must be exactly one per publisher thread, and
            // thread position i then uses name i. An empty list means every thread gets an empty
            // session name.
            if (publishProps.ADTransactedSessionNameList.Length != 0 &&
                publishProps.ADTransactedSessionNameList.Length != m_pubThreadsList.Count)
            {
                throw new ApplicationException("Error trying to publishing using transacted sessions.  Session names list not equal to num clients.");
            }

            String transactedSessionToUse = "";            

            try
            {                
                // Each thread is configured before its thread starts. New threads are foreground
                // threads, so they keep the process alive until Run returns. If configuring or
                // starting one throws, threads already started keep running and m_stopPubRequired
                // is not set.
                foreach (PubThread pubThread in m_pubThreadsList)
                {
                    if (publishProps.ADTransactedSessionNameList.Length != 0)
                    {
                        transactedSessionToUse = publishProps.ADTransactedSessionNameList[m_pubThreadsList.IndexOf(pubThread)];
                    }

                    pubThread.ConfigurePublish(msgPropsList, publishProps, statsCust, numMsgsPubPerThread, transactedSessionToUse);

                    Thread t = new Thread(new ThreadStart(pubThread.Run));
                    t.Start();                    
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while starting publisher", ex);
            }

            // Waits until any publisher reports publishing, or all report done (a short run can
            // finish before the first poll), for at most 1800 polls of 100 ms.
            int counter = 1800;
            while (!this.IsPublishing() && (!_DonePublishing()) && (counter != 0))
            {                                
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Publishing did not start within 3 min.");
            }

            // Set only after a successful start, so a StopPublishing call is required before the
            // next start.
            m_stopPubRequired = true;
        }

        public void StopPublishing()
        {
            // Proceeds if threads are running or a run is still marked as needing a stop. The flag
            // is cleared before the threads are told to stop, so a timeout below leaves it
            // cleared.
            if (!this.IsPublishing() && !m_stopPubRequired)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PerfClientCollection: Publishing already stopped. Returning.");
                }

                return;
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Stopping Publishers.");
            }

            m_stopPubRequired = false;

            // StopPublish is called on every thread first. The poll below then waits for all of
            // them to stop reporting publishing.
            foreach (PubThread pubThread in m_pubThreadsList)
            {
                pubThread.StopPublish();
            }

            logger.Info("PerfClientCollection: Pub threads stopped");

            // The same limit of about 3 minutes as the start wait. After a timeout the threads may
            // still be running when the exception is thrown.
            int counter = 1800;
            while (this.IsPublishing() && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Publishing did not stop within time.");
            }

            logger.Info("PerfClientCollection: Publishing stopped ok");
        }

        public Boolean IsPublishing()
        {
            // True as soon as one publisher reports publishing; false for an empty thread list.
            Boolean isPublishing = false;

            foreach (PubThread pubThread in m_pubThreadsList)
            {
                if (pubThread.IsPublishing)
                {
                    isPublishing = true;
                    break;
                }
            }

            return isPublishing;
        }

        public void PublishMsg(PublishProperties publishProps, StatsProperties statsCust, Int32 clientIndex)
        {
            // Publishes one message on the caller's thread through the clients themselves, without
            // the publisher threads, the 1.1 s delay, or the per-thread message split. It does not
            // set m_stopPubRequired.
            List<MsgProperties> msgPropsList = new List<MsgProperties>();

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Publish Msg");
            }

            // The same two guards as StartPublishing, so a single publish cannot run during or
            // after an unstopped threaded run.
            if (this.IsPublishing())
            {
                throw new ApplicationException("Already publishing.  Must stop before calling Publish Msg.");
            }

            if (m_stopPubRequired)
            {
                throw new ApplicationException("Pubs currently stopped.  However, call to stop publishing required to be able to Publish Msg.");
            }            

            // Every exception inside, including the ApplicationExceptions thrown below, is wrapped
            // in a new ApplicationException, so the specific cause reaches callers as
            // InnerException.
            try
            {              
                Int32 minMsgsListSize = 0;

                if (statsCust.WantSdmCheck)
                {
                    Utils.DiskUtils.GenMsgListForSdm(publishProps, msgPropsList, minMsgsListSize);
                }
                else
                {
                    Utils.DiskUtils.GenMsgList(publishProps, msgPropsList, minMsgsListSize);
                }

                // More than one generated message is rejected. An empty list makes msgPropsList[0]
                // throw ArgumentOutOfRangeException, which is wrapped like the rest.
                if (msgPropsList.Count > 1)
                {
                    throw new ApplicationException("Properties generated message list when trying to publish a single message.");
                }

                Int32 index = 0;
                // Any positive interval marks this single message to be acknowledged immediately;
                // the interval value itself is not used further here.
                if (publishProps.ADAckImmediatelyInterval > 0)
                {
                    msgPropsList[0].ADAckImmediately = true;
                }

                String transactedSessionToUse = "";
                                
                // For all clients, every client sends its own copy of the message, so N clients
                // produce N publishes.
                if (clientIndex == PerfClientCollection.ALL_CLIENTS_INDEX)
                {
                    // For all clients, the session list must be empty or hold one name per client,
                    // and client i uses name i.
                    if (publishProps.ADTransactedSessionNameList.Length != 0 && publishProps.ADTransactedSessionNameList.Length != m_clientList.Count)
                    {
                        throw new ApplicationException("Error trying to publishing using transacted sessions.  Session names list not equal to num clients.");
                    }

                    foreach (CscsmpClient client in m_clientList)
                    {
                        if (publishProps.ADTransactedSessionNameList.Length != 0)
                        {
                            transactedSessionToUse = publishProps.ADTransactedSessionNameList[m_clientList.IndexOf(client)];
                        }

                        // Each client's calls run in a fixed order: update publish settings at
                        // index 0, set the stats settings, stamp the tool data, ResetMsg, then
                        // publish. A throw on one client stops the loop, and later clients send
                        // nothing.
                        client.UpdatePublishProps(publishProps, index, transactedSessionToUse);
                        client.TxStatsProps = statsCust;

                        // The single message is number 1; a latency timestamp of 0 is stamped
                        // when the message is sent.
                        Int64 msgNum = 1;
                        Int64 latTimestamp = 0;

                        client.UpdateToolData(msgPropsList[0], msgNum, latTimestamp);
                        client.ResetMsg(index);
                        client.PublishMsg(msgPropsList[0], index);
                    }
                }
                else
                {
                    // Single-client path: the index reaches the list indexer unchecked, and the
                    // same call order as the loop above is used.
                    CscsmpClient client = m_clientList[clientIndex];
                    client.UpdatePublishProps(publishProps, index, transactedSessionToUse);
                    client.TxStatsProps = statsCust;
                                        
                    Int64 msgNum = 1;
                    Int64 latTimestamp = 0;

                    client.UpdateToolData(msgPropsList[0], msgNum, latTimestamp);                    
                    client.ResetMsg(index);
                    client.PublishMsg(msgPropsList[0], index);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while publishing message", ex);
            }
        }

        /// <summary>
        /// API to start cache requesting threads
        /// </summary>        
        public void StartCacheRequesting(CacheProperties cacheProps)
        {            
            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Starting Cache Requesting");
            }

            // The same guards as StartPublishing: cache threads must be idle, and any earlier run
            // must have been ended with StopCacheRequesting.
            if (this.IsCacheRequesting())
            {
                throw new ApplicationException("Already Cache Requesting.  Must stop before calling start.");
            }

            if (m_stopCacheRequired)
            {
                throw new ApplicationException("Cache Threads currently stopped.  However, call to stop cache requesting is required to be able to restart the threads.");
            }
            
            try
            {                
                // Every cache thread is configured with the same cacheProps and then started on
                // its own foreground thread. A throw leaves the threads already started running.
                foreach (CacheThread cacheThread in m_cacheThreadsList)
                {
                    cacheThread.ConfigurePublish(cacheProps);

                    Thread t = new Thread(new ThreadStart(cacheThread.Run));
                    t.Start();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while starting cache requesting", ex);
            }

            int counter = 1800;
            // Waits until any cache thread is active or all are done, for about 3 minutes at 100
            // ms per poll.
            while (!this.IsCacheRequesting() && (!this._DoneCacheRequesting())  && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Cache Requesting did not start within 3 min.");
            }

            // Set only after a successful start; StopCacheRequesting must run before the next
            // start.
            m_stopCacheRequired = true;
        }
        
        /// <summary>
        /// API to stop cache requesting threads
        /// </summary>
        public void StopCacheRequesting()
        {
            // Proceeds if cache threads are active or a run still needs a stop. The flag is
            // cleared before the stop requests are sent.
            if (!this.IsCacheRequesting() && !m_stopCacheRequired)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PerfClientCollection: Cache Requesting already stopped. Returning.");
                }

                return;
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Stopping Cache Requesting.");
            }

            m_stopCacheRequired = false;
            
            foreach (CacheThread cacheThread in m_cacheThreadsList)
            {
                cacheThread.StopPublish();
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: cache threads stopped");
            }

            // Polls for up to about 3 minutes until no cache thread reports activity, then throws
            // if any still does.
            int counter = 1800;
            while (this.IsCacheRequesting() && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Cache Requesting did not stop within time.");
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: cache requesting stopped ok");
            }
        }                
        
        public Boolean IsCacheRequesting()
        {
            // Each cache thread's IsPublishing property serves as its activity flag. The result is
            // true as soon as one is active and false for an empty list.
            Boolean isCacheRequesting = false;
            
            foreach (CacheThread cacheThread in m_cacheThreadsList)
            {
                if (cacheThread.IsPublishing)
                {
                    isCacheRequesting = true;
                    break;
                }
            }
            
            return isCacheRequesting;
        }

        /// <summary>
        /// API to start queue browsing threads
        /// </summary>        
        public void StartQueueBrowsing(QueueBrowserProperties browseProps)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: StartQueueBrowsing");
            }

            // The same guards as the other thread groups: browsers must be idle, and any earlier
            // run must have been ended with StopQueueBrowsing.
            if (this.IsQueueBrowsing())
            {
                throw new ApplicationException("Already browsing.  Must stop before calling start.");
            }

            if (m_stopBrowseRequired)
            {
                throw new ApplicationException("Browse Threads currently stopped.  However, call to stop browsing is required to be able to restart the threads.");
            }            

            try
            {
                // Every browser thread is configured with the same browseProps before its
                // foreground thread starts. A throw leaves the threads already started running.
                foreach (QueueBrowserThread browseThread in m_browserThreadsList)
                {
                    browseThread.Configure(browseProps);

                    Thread t = new Thread(new ThreadStart(browseThread.Run));
                    t.Start();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception while starting browsing", ex);
            }

            int counter = 1800;
            // Waits until any browser is active or all are done, for about 3 minutes at 100 ms per
            // poll.
            while (!this.IsQueueBrowsing() && (!this._DoneQueueBrowsing()) && (counter != 0))
            {               
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Queue browsing did not start within 3 min.");
            }

            // Set only after a successful start; StopQueueBrowsing must run before the next start.
            m_stopBrowseRequired = true;
        }

        /// <summary>
        /// API to stop queue browsing threads
        /// </summary>
        public void StopQueueBrowsing()
        {
            // Proceeds if browsers are active or a run still needs a stop. The flag is cleared
            // before the stop requests are sent.
            if (!this.IsQueueBrowsing() && !m_stopBrowseRequired)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PerfClientCollection: Queue browse already stopped. Returning.");
                }

                return;
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: Stopping Queue.");
            }

            m_stopBrowseRequired = false;
                        
            foreach (QueueBrowserThread browseThread in m_browserThreadsList)
            {
                // Browser threads are stopped through the same StopPublish call used by the other
                // thread types.
                browseThread.StopPublish();
            }

            
            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: queue browse stopped");
            }
            

            // Polls for up to about 3 minutes until no browser reports activity, then throws if
            // any still does.
            int counter = 1800;
            while (this.IsQueueBrowsing() && (counter != 0))
            {
                Thread.Sleep(100);
                counter--;
            }

            if (counter == 0)
            {
                throw new ApplicationException("Queue browsing did not stop within time.");
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("PerfClientCollection: queue browsing stopped ok");
            }
        }                    

        public Boolean IsQueueBrowsing()
        {
            // Each browser's IsPublishing property serves as its activity flag; false for an empty
            // list.
            Boolean isBrowsing = false;

            foreach (QueueBrowserThread browseThread in m_browserThreadsList)
            {
                if (browseThread.IsPublishing)
                {
                    isBrowsing = true;
                    break;
                }
            }

            return isBrowsing;
        }

        //---------------------------
        // Stats API
        //---------------------------
     
        public PerfStats GetRxStats()
        {
            // Returns the receive stats aggregated over every client.
            return GetRxStats(PerfClientCollection.ALL_CLIENTS_INDEX);
        }

        public PerfStats GetRxStats(Int32 clientIndex)
        {
            if(clientIndex == ALL_CLIENTS_INDEX)
            {
                // A new object named "Aggregate" is built on each call with the same latency
                // settings as each client's stats, and every client's RxStats is passed to its
                // Aggregate method. With no clients the new, empty aggregate is returned.
                PerfStats aggregateStats = new PerfStats("Aggregate", m_rxStatsProps.LatencyNumBuckets, m_rxStatsProps.LatencyGranularity, m_rxStatsProps.LatencyWarmupInSec, HighResolutionCounter.Frequency);

                foreach (CscsmpClient client in m_clientList)
                {
                    PerfStats clientStats = client.RxStats;
                    aggregateStats.Aggregate(clientStats);
                }

                return aggregateStats;
            }
            else
            {
                // A single index returns that client's RxStats property without aggregation.
                return m_clientList[clientIndex].RxStats;
            }
        }

        public void ResetStats()
        {
            ResetStats(ALL_CLIENTS_INDEX);
        }

        public void ResetStats(Int32 clientIndex)
        {
            // The all-clients reset covers clients, publisher threads and cache threads; browser
            // threads are not reset here.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.ResetStats();
                }
                foreach (PubThread pubThread in m_pubThreadsList)
                {
                    pubThread.Reset();
                }

                foreach (CacheThread cacheThread in m_cacheThreadsList)
                {
                    cacheThread.Reset();
                }
            }
            else
            {
                m_clientList[clientIndex].ResetStats();
                // Resets only this client's publishers, found through the contiguous grouping.
                // With 2 publishers per client, client 3 resets positions 6 and 7.
                for (int index = 0; index < m_clientProps.NumPubsPerClient; ++index)
                {
                    m_pubThreadsList[clientIndex * m_clientProps.NumPubsPerClient + index].Reset();
                }
                // The client's cache thread sits at the same position as the client.
                m_cacheThreadsList[clientIndex].Reset();
            }
        }

        public Int64 GetSdkStat(Int32 stat)
        {
            return GetSdkStat(stat, ALL_CLIENTS_INDEX);
        }

        public Int64 GetSdkStat(Int32 stat, Int32 clientIndex)
        {
            // Sums the stat over all clients; a single index returns just that client's value.
            // CscsmpClient defines what each stat number means.
            Int64 sdkStatAggregate = 0;
            
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    sdkStatAggregate += client.GetSdkStat(stat);
                }
            }
            else
            {
                sdkStatAggregate = m_clientList[clientIndex].GetSdkStat(stat);
            }
            
            return sdkStatAggregate;
        }

        public PerfStats GetTxStats()
        {
            return GetTxStats(PerfClientCollection.ALL_CLIENTS_INDEX);
        }

        public PerfStats GetTxStats(Int32 clientIndex)
        {
            // A single index also takes the aggregate path when clients have more than one
            // publisher, because that client's stats are then spread over several threads. The
            // aggregate is built with zero latency buckets, granularity and warmup.
            if (clientIndex == ALL_CLIENTS_INDEX || m_clientProps.NumPubsPerClient > 1)
            {
                Int32 latencyNumBuckets = 0;
                Int32 latencyGranularity = 0;
                Double latencyWarmupInSec = 0;

                PerfStats aggregateStats = new PerfStats("Aggregate", latencyNumBuckets, latencyGranularity, latencyWarmupInSec, HighResolutionCounter.Frequency);

                // The owning client of a publisher is its position divided by NumPubsPerClient.
                // With 3 per client, position 7 / 3 = 2, so it counts toward client 2.
                foreach (PubThread pubThread in m_pubThreadsList)
                {
                    // One client's aggregate takes only its own publishers.
                    if (clientIndex == ALL_CLIENTS_INDEX || m_pubThreadsList.IndexOf(pubThread) / m_clientProps.NumPubsPerClient == clientIndex)
                    {
                        PerfStats threadStats = pubThread.TxStats;
                        aggregateStats.Aggregate(threadStats);
                    }
                }

                return aggregateStats;
            }
            else
            {
                // With one publisher per client, a publisher's position equals its client's index,
                // so that thread's own TxStats is returned.
                return m_pubThreadsList[clientIndex].TxStats;
            }
        }

        public double GetTxThroughPut()
        {            
            // The throughput window runs from the earliest start among all publisher and cache
            // threads to the latest end among them.
            DateTime pubStartTime = _GetPubStartTime();
            DateTime cacheStartTime = _GetCacheStartTime();

            DateTime timeToUse = pubStartTime.CompareTo(cacheStartTime) < 0 ? pubStartTime : cacheStartTime;

            // MaxValue means neither group has a thread with a start time, so throughput is 0.
            if (timeToUse == DateTime.MaxValue)
            {
                return 0;
            }

            DateTime endTime = _GetPubEndTime();
            DateTime cacheEndTime = _GetCacheEndTime();
            
            // If any thread has recorded an end time, the latest one is used, even while other
            // threads may still be running.
            DateTime endTimeToUse = endTime.CompareTo(cacheEndTime) > 0 ? endTime : cacheEndTime;                
            
            if(endTimeToUse == DateTime.MinValue)  //publishing not complete, use current time                
            {                
                endTimeToUse = DateTime.UtcNow;                
            }

            TimeSpan elapsedTime = endTimeToUse - timeToUse;

            if (elapsedTime <= TimeSpan.Zero)
            {
                return 0;
            }
            else
            {
                // The rate is the SDK stat at TX_STAT_OFFSET + 2, summed over all clients, divided
                // by the elapsed seconds. Example: 50,000 over a 10 s window gives 5,000 per
                // second. A zero or negative window returns 0 instead of dividing.
                return GetSdkStat(CscsmpClient.TX_STAT_OFFSET + 2) / elapsedTime.TotalSeconds;
            }
        }

        public List<String> getLastAckedMsgId(Int32 clientIndex)
        {
            // One string per targeted client, in client order. String.Format turns a null id into
            // an empty string.
            List<String> lastAckedMsgIdList = new List<String>();

            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    lastAckedMsgIdList.Add(String.Format("{0}", client.LastAckedMsgId));
                }
            }
            else
            {
                lastAckedMsgIdList.Add(String.Format("{0}", m_clientList[clientIndex].LastAckedMsgId));                
            }

            return lastAckedMsgIdList; 
        }

        public List<String> GetClientName(Int32 clientIndex)
        {
            // One name per targeted client, in client order, even when only one client is asked.
            List<String> clientNameList = new List<String>();

            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    clientNameList.Add(client.GetClientName());
                }
            }
            else
            {
                clientNameList.Add(m_clientList[clientIndex].GetClientName());
            }

            return clientNameList;
        }

        public void UpdateAuthOnReconnect(Int32 clientIndex, String accessToken, String idToken)
        {
            // The same access and id token pair is given to each targeted client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.UpdateAuthOnReconnect(accessToken, idToken);
                }
            }
            else
            {
                m_clientList[clientIndex].UpdateAuthOnReconnect(accessToken, idToken);
            }
        }

        public void SetClientName(String name, Int32 clientIndex)
        {
            // Range-checked, so -1 is rejected; a name can be set on one client only.
            if (clientIndex < 0 || clientIndex >= m_clientList.Count)
            {
                throw new ApplicationException("PerfClientCollection: Client Index out of range.Range (0-" + (m_clientList.Count - 1).ToString() + "), Index used: " + clientIndex.ToString());
            }
            else
            {
                m_clientList[clientIndex].SetClientName(name);
            }
        }

        /// <summary>
        /// With no clients, m_clientList[0] throws ArgumentOutOfRangeException. Unlike in Connect,
        /// lookup failures here reach the caller.
        /// </summary>
        public Dictionary<String, String> GetRtrCapabilities()
        {
            // Use first client session (enough for capabilities)
            return m_clientList[0].GetRtrCapabilities();            
        }

        public String RequestReply(String topic, String request, Int32 clientIndex)
        {
            // Range-checked, so -1 is rejected. The request is sent through the chosen client and
            // its reply string is returned.
            if (clientIndex < 0 || clientIndex >= m_clientList.Count)
            {
                throw new ApplicationException("PerfClientCollection: Client Index out of range.Range (0-" + (m_clientList.Count - 1).ToString() + "), Index used: " + clientIndex.ToString());
            }

            return m_clientList[clientIndex].RequestReply(topic, request);                 
        }

        public SDKErrorInfo GetLastErrorResponse(Int32 clientIndex)
        {
            // -1 is accepted only when there is at most one client. With exactly one it returns
            // that client's value; with none, the indexer throws ArgumentOutOfRangeException.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                if (m_clientList.Count > 1)
                {
                    throw new ApplicationException("PerfClientCollection: Cannot request last error on all clients if there is more than 1 client in object");
                }
                else
                {
                    return m_clientList[0].LastErrorResponse;
                }
            }            
            else
            {
                return m_clientList[clientIndex].LastErrorResponse;
            }            
        }

        public void ClearLastErrorResponse(Int32 clientIndex)
        {
            // Clears the stored error on each targeted client.
            if (clientIndex == ALL_CLIENTS_INDEX)
            {
                foreach (CscsmpClient client in m_clientList)
                {
                    client.ClearLastErrorResponse();
                }
            }
            else
            {
                m_clientList[clientIndex].ClearLastErrorResponse();
            }
        }

        /// <summary>
        /// override default ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Concatenates each client's text in client order, with no separator added between
            // them.
            StringBuilder strBuilder = new StringBuilder();
            foreach (CscsmpClient cs in m_clientList)
            {
                strBuilder.Append(cs.ToString());
            }

            return strBuilder.ToString();
        }
        #endregion

        #region private methods

        private Boolean _DonePublishing()
        {
            // True only when every publisher reports done. An empty list gives true, which lets
            // the start wait in StartPublishing exit at once.
            Boolean done = true;

            foreach (PubThread pubThread in m_pubThreadsList)
            {
                if (!pubThread.IsDone)
                {
                    done = false;
                    break;
                }
            }

            return done;
        }

        private DateTime _GetPubStartTime()
        {
            // Earliest start time, skipping threads whose StartTime is still MaxValue (no start
            // recorded). Returns MaxValue when no thread has one, which GetTxThroughPut treats as
            // no throughput.
            DateTime currentMin = DateTime.MaxValue;

            foreach (PubThread pubThread in m_pubThreadsList)
            {
                if (pubThread.StartTime != DateTime.MaxValue && pubThread.StartTime < currentMin)
                {
                    currentMin = pubThread.StartTime;
                }
            }

            return currentMin;
        }

        private DateTime _GetPubEndTime()
        {
            // Latest EndTime over all publishers. Returns MinValue when no thread has a later one,
            // which GetTxThroughPut treats as still running.
            DateTime currentMax = DateTime.MinValue;
            
            foreach (PubThread pubThread in m_pubThreadsList)
            {
                if (pubThread.EndTime > currentMax)
                {
                    currentMax = pubThread.EndTime;
                }
            }

            return currentMax;
        }

        private DateTime _GetLastPubTime()
        {
           // Latest LastPubTime over all publishers. MinValue means no publish has been recorded,
           // and StartPublishing then skips its 1.1 s delay.
           DateTime currentMax = DateTime.MinValue;

            foreach (PubThread pubThread in m_pubThreadsList)
            {
                if (pubThread.LastPubTime > currentMax)
                {
                    currentMax = pubThread.LastPubTime;
                }
            }

            return currentMax;
        }

        private Boolean _DoneCacheRequesting()
        {
            // True only when every cache thread reports done; true for an empty list, ending the
            // cache start wait at once.
            Boolean done = true;
            
            foreach (CacheThread cacheThread in m_cacheThreadsList)
            {
                if (!cacheThread.IsDone)
                {
                    done = false;
                    break;
                }
            }
            
            return done;
        }

        private DateTime _GetCacheStartTime()
        {
            // Earliest cache start time, skipping threads still at MaxValue. Returns MaxValue when
            // none has started.
            DateTime currentMin = DateTime.MaxValue;            
            
            foreach (CacheThread cacheThread in m_cacheThreadsList)
            {
                if (cacheThread.StartTime != DateTime.MaxValue && cacheThread.StartTime < currentMin)
                {
                    currentMin = cacheThread.StartTime;
                }
            }
            
            return currentMin;
        }

        private DateTime _GetCacheEndTime()
        {
            // Latest cache end time. Returns MinValue when no cache thread has recorded a later
            // one.
            DateTime currentMax = DateTime.MinValue;
            
            foreach (CacheThread cacheThread in m_cacheThreadsList)
            {
                if (cacheThread.EndTime > currentMax)
                {
                    currentMax = cacheThread.EndTime;
                }
            }
            
            return currentMax;

        }
                        
        private Boolean _DoneQueueBrowsing()
        {
            // True only when every browser thread reports done; true for an empty list, ending the
            // browse start wait at once.
            Boolean done = true;

            foreach (QueueBrowserThread browserThread in m_browserThreadsList)
            {
                if (!browserThread.IsDone)
                {
                    done = false;
                    break;
                }
            }

            return done;
        }
        #endregion
    }
}
