// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Threading;
using BrireRen.Talvovio.Messaging.Cache;
using BrireRen.Talvovio.Messaging.SDT;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// A message handed to a message handler.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(IMessage message) { Message = message; }
        /// <summary>
        /// The receiver's own copy; the receiving code disposes it.
        /// </summary>
        public IMessage Message { get; private set; }
    }

    /// <summary>
    /// A session event; the last error is set on the dispatch thread before a RejectedMessageError.
    /// </summary>
    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(SessionEvent sessionEvent, SDKErrorInfo info, object correlationKey)
        {
            Event = sessionEvent;
            ResponseCode = info == null ? 0 : info.ResponseCode;
            Info = info == null ? "" : info.ErrorStr;
            CorrelationKey = correlationKey;
        }
        public SessionEvent Event { get; private set; }
        public int ResponseCode { get; private set; }
        public string Info { get; private set; }
        /// <summary>
        /// The CorrelationKey of the message an Acknowledgement or RejectedMessageError is for.
        /// </summary>
        public object CorrelationKey { get; private set; }
        public override string ToString()
        {
            return String.Format("SessionEvent {0}, ResponseCode {1}, Info '{2}'", Event, ResponseCode, Info);
        }
    }

    /// <summary>
    /// A router capability; Value.Value is a bool or a number.
    /// </summary>
    public class Capability
    {
        public Capability(ISDTField value) { Value = value; }
        public ISDTField Value { get; private set; }
    }

    /// <summary>
    /// A connection of a client to the router of its Host.
    /// </summary>
    public interface ISession : IDisposable
    {
        ReturnCode Connect();
        ReturnCode Disconnect();
        object GetProperty(SessionProperties.PROPERTY property);
        ReturnCode ModifyProperty(SessionProperties.PROPERTY property, object value);
        bool IsCapable(CapabilityType capability);
        Capability GetCapability(CapabilityType capability);
        IDictionary<Stats_Tx, long> GetTxStats();
        IDictionary<Stats_Rx, long> GetRxStats();
        void ClearStats();
        IMessage CreateMessage();
        ReturnCode Send(IMessage message);
        ReturnCode Send(IMessage[] messages, int offset, int length, out int numSent);
        /// <summary>
        /// Sends the request to the topic's subscribers and waits for the reply; throws with
        /// SubCode TIMEOUT when none comes in time.
        /// </summary>
        ReturnCode SendRequest(IMessage request, out IMessage reply, int timeoutInMsecs);
        /// <summary>
        /// Answers a received request: the reply goes to the requester waiting in SendRequest.
        /// </summary>
        ReturnCode SendReply(IMessage request, IMessage reply);
        /// <summary>
        /// Adds a subscription for this session (endpoint null), for another connected client
        /// (from CreateClientName) or for a queue (from CreateQueue, a topic only).
        /// </summary>
        ReturnCode Subscribe(IEndpoint endpoint, ISubscription subscription, int flags, object correlationKey);
        ReturnCode Unsubscribe(IEndpoint endpoint, ISubscription subscription, int flags, object correlationKey);
        ReturnCode Subscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey);
        ReturnCode Unsubscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey);
        /// <summary>
        /// Removes the topic subscription of a durable topic endpoint, and its messages.
        /// </summary>
        ReturnCode Unsubscribe(ITopicEndpoint topicEndpoint, object correlationKey);
        IDispatchTarget CreateDispatchTarget(ISubscription subscription, EventHandler<MessageEventArgs> messageHandler);
        IFlow CreateFlow(FlowProperties flowProps, IEndpoint endpoint, ISubscription subscription,
            EventHandler<MessageEventArgs> messageHandler, EventHandler<FlowEventArgs> flowHandler, EndpointProperties endpointProps = null);
        ITopic CreateTemporaryTopic();
        ITopicEndpoint CreateNonDurableTopicEndpoint();
        IQueue CreateTemporaryQueue();
        ReturnCode Provision(IEndpoint endpoint, EndpointProperties props, int flags, object correlationKey);
        ReturnCode Deprovision(IEndpoint endpoint, int flags, object correlationKey);
        IBrowser CreateBrowser(IEndpoint queue, BrowserProperties props);
        ITransactedSession CreateTransactedSession(TransactedSessionProperties props);
        ICacheSession CreateCacheSession(CacheSessionProperties props);
    }

    /// <summary>
    /// A direct subscription of a session: a topic or an XPE, possibly with a dispatch target.
    /// </summary>
    internal sealed class Subscription
    {
        internal Subscription(ISubscription subscription, DispatchTarget target)
        {
            Topic topic = subscription as Topic;
            Xpe = subscription as Xpe;
            if (topic == null && Xpe == null)
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Not a topic or XPE: {0}", subscription);
            TopicName = topic == null ? null : topic.Name;
            ReceiveAllDeliverToOne = topic != null && topic.ReceiveAllDeliverToOne;
            Target = target;
        }

        internal string TopicName { get; private set; }
        internal Xpe Xpe { get; private set; }
        internal DispatchTarget Target { get; private set; }
        internal bool ReceiveAllDeliverToOne { get; private set; }

        internal bool SameAs(Subscription other)
        {
            return other.Target == Target && other.TopicName == TopicName && (Xpe == null ? other.Xpe == null
                : other.Xpe != null && other.Xpe.Expression == Xpe.Expression && other.Xpe.ConsumerId == Xpe.ConsumerId);
        }
    }

    /// <summary>
    /// The session implementation. Router work runs in the calling thread under the router's
    /// lock; messages and events reach the handlers on the context's dispatch thread.
    /// </summary>
    internal sealed class Session : ISession
    {
        private static long s_names;
        private static long s_requestIds;
        private static long s_tempTopics;

        private Context m_context;
        private SessionProperties m_props;
        private EventHandler<MessageEventArgs> m_msgHandler;
        private EventHandler<SessionEventArgs> m_sessionHandler;
        private Router m_router;
        private string m_clientName;
        private volatile bool m_connected;
        private volatile bool m_disposed;
        private bool m_connectPending;
        private List<Flow> m_flows = new List<Flow>();
        private List<TransactedSession> m_txSessions = new List<TransactedSession>();
        private List<CacheSession> m_cacheSessions = new List<CacheSession>();
        private Dictionary<string, PendingRequest> m_requests = new Dictionary<string, PendingRequest>();
        private long[] m_tx = new long[Enum.GetValues(typeof(Stats_Tx)).Length];
        private long[] m_rx = new long[Enum.GetValues(typeof(Stats_Rx)).Length];

        private class PendingRequest
        {
            internal ManualResetEventSlim Done = new ManualResetEventSlim(false);
            internal Message Reply;
        }

        internal Session(Context context, SessionProperties props, EventHandler<MessageEventArgs> messageHandler,
            EventHandler<SessionEventArgs> sessionHandler)
        {
            m_context = context;
            m_props = props;
            m_msgHandler = messageHandler;
            m_sessionHandler = sessionHandler;
            m_clientName = String.IsNullOrEmpty(props.ClientName)
                ? String.Format("{0}/{1}/#{2:D8}", Environment.MachineName, Environment.ProcessId, Interlocked.Increment(ref s_names))
                : props.ClientName;
            Subscriptions = new List<Subscription>();
        }

        internal Context Context { get { return m_context; } }
        internal Router Router { get { return m_router; } }
        internal bool NoLocal { get { return m_props.NoLocal; } }
        /// <summary>
        /// Direct subscriptions, read and changed under the router's lock.
        /// </summary>
        internal List<Subscription> Subscriptions { get; private set; }

        public ReturnCode Connect()
        {
            if (m_disposed)
                throw Errors.Fail(SDKErrorSubcode.SESSION_NOT_ESTABLISHED, 0, "Session is disposed");
            if (String.IsNullOrEmpty(m_props.Host))
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Session property Host is empty");
            if (m_connected)
                return ReturnCode.TALVOVIO_OK;
            if (m_props.ConnectBlocking)
            {
                DoConnect();
                return ReturnCode.TALVOVIO_OK;
            }
            lock (m_requests)
            {
                m_connectPending = true;
            }
            m_context.Post(() => FinishConnect(true));
            return ReturnCode.TALVOVIO_IN_PROGRESS;
        }

        /// <summary>
        /// Completes a non-blocking connect: on the dispatch thread, or earlier in the thread of a
        /// call that needs the connection (it never waits for the dispatch thread). A failure
        /// raises ConnectFailedError; in a calling thread it also throws.
        /// </summary>
        private void FinishConnect(bool onDispatchThread)
        {
            lock (m_requests)
            {
                if (!m_connectPending)
                    return;
                m_connectPending = false;
            }
            try
            {
                DoConnect();
            }
            catch (OperationErrorException e)
            {
                if (onDispatchThread)
                {
                    if (m_sessionHandler != null)
                        m_sessionHandler(this, new SessionEventArgs(SessionEvent.ConnectFailedError, e.ErrorInfo, null));
                    return;
                }
                Raise(SessionEvent.ConnectFailedError, e.ErrorInfo, null);
                throw;
            }
        }

        private void DoConnect()
        {
            Router router = Router.Get(m_props.Host);
            lock (router.Lock)
            {
                if (m_connected)
                    return;
                router.AddSession(m_clientName, this);
                m_router = router;
                m_connected = true;
            }
            Raise(SessionEvent.UpNotice, null, null);
        }

        /// <summary>
        /// Leaves the router: closes the session's flows (temporary endpoints go), transacted
        /// sessions (rolled back) and open cache requests, and drops its subscriptions.
        /// </summary>
        public ReturnCode Disconnect()
        {
            if (!m_connected)
                return ReturnCode.TALVOVIO_OK;
            foreach (CacheSession cache in Snapshot(m_cacheSessions))
                cache.CancelCacheRequests();
            lock (m_router.Lock)
            {
                foreach (TransactedSession tx in Snapshot(m_txSessions))
                    tx.Dispose();
                foreach (Flow flow in Snapshot(m_flows))
                    flow.Dispose();
                m_router.RemoveSession(m_clientName);
                Subscriptions.Clear();
                m_connected = false;
            }
            lock (m_requests)
            {
                foreach (PendingRequest pending in m_requests.Values)
                    pending.Done.Set();
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public void Dispose()
        {
            if (m_disposed)
                return;
            Disconnect();
            foreach (CacheSession cache in Snapshot(m_cacheSessions))
                cache.Dispose();
            m_disposed = true;
        }

        public object GetProperty(SessionProperties.PROPERTY property)
        {
            switch (property)
            {
                case SessionProperties.PROPERTY.CLIENT_NAME:
                    return m_clientName;
                case SessionProperties.PROPERTY.OAUTH2_ACCESSTOKEN:
                    return m_props.OAuth2AccessToken;
                default:
                    return m_props.OidcIdToken;
            }
        }

        /// <summary>
        /// Changes the client name (refused when another session on the router has it) or keeps a
        /// new token.
        /// </summary>
        public ReturnCode ModifyProperty(SessionProperties.PROPERTY property, object value)
        {
            string text = (string)value;
            if (property == SessionProperties.PROPERTY.CLIENT_NAME)
            {
                if (String.IsNullOrEmpty(text))
                    throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Client name is empty");
                if (m_connected && text != m_clientName)
                {
                    lock (m_router.Lock)
                    {
                        m_router.AddSession(text, this);
                        m_router.RemoveSession(m_clientName);
                    }
                }
                m_clientName = text;
                m_props.ClientName = text;
            }
            else if (property == SessionProperties.PROPERTY.OAUTH2_ACCESSTOKEN)
                m_props.OAuth2AccessToken = text;
            else
                m_props.OidcIdToken = text;
            return ReturnCode.TALVOVIO_OK;
        }

        public bool IsCapable(CapabilityType capability)
        {
            object value = Router.Feature(capability);
            return value is bool ? (bool)value : Convert.ToInt64(value) != 0;
        }

        public Capability GetCapability(CapabilityType capability)
        {
            return new Capability(new SDTField(Router.Feature(capability)));
        }

        public IDictionary<Stats_Tx, long> GetTxStats()
        {
            return ReadStats<Stats_Tx>(m_tx);
        }

        public IDictionary<Stats_Rx, long> GetRxStats()
        {
            return ReadStats<Stats_Rx>(m_rx);
        }

        public void ClearStats()
        {
            for (int i = 0; i < m_tx.Length; i++)
                Interlocked.Exchange(ref m_tx[i], 0);
            for (int i = 0; i < m_rx.Length; i++)
                Interlocked.Exchange(ref m_rx[i], 0);
        }

        public IMessage CreateMessage()
        {
            return new Message(true);
        }

        /// <summary>
        /// Publishes a copy of the message. A guaranteed message is answered by an Acknowledgement
        /// event, or RejectedMessageError when the router refuses it.
        /// </summary>
        public ReturnCode Send(IMessage message)
        {
            Message snap = Snapshot(message);
            SDKErrorInfo error = Publish(snap);
            CountTx(snap);
            if (snap.DeliveryMode != MessageDeliveryMode.Direct)
            {
                Count(m_tx, error == null ? (int)Stats_Tx.ACKS_RECEIVED : (int)Stats_Tx.REJECTED_MSGS, 1);
                Raise(error == null ? SessionEvent.Acknowledgement : SessionEvent.RejectedMessageError, error, snap.CorrelationKey);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode Send(IMessage[] messages, int offset, int length, out int numSent)
        {
            numSent = 0;
            for (int i = offset; i < offset + length; i++)
            {
                Send(messages[i]);
                numSent++;
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode SendRequest(IMessage request, out IMessage reply, int timeoutInMsecs)
        {
            Message snap = Snapshot(request);
            string id = String.Format("#req/{0}", Interlocked.Increment(ref s_requestIds));
            snap.RequestId = id;
            PendingRequest pending = new PendingRequest();
            lock (m_requests)
            {
                m_requests[id] = pending;
            }
            Publish(snap);
            CountTx(snap);
            Count(m_tx, (int)Stats_Tx.REQUESTS_SENT, 1);
            pending.Done.Wait(timeoutInMsecs);
            lock (m_requests)
            {
                m_requests.Remove(id);
                reply = pending.Reply;
            }
            if (reply == null)
                throw Errors.Fail(SDKErrorSubcode.TIMEOUT, 0, "No reply to the request within {0} ms", timeoutInMsecs);
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode SendReply(IMessage request, IMessage reply)
        {
            CheckConnected();
            Message req = request as Message;
            if (req == null || req.RequestId == null || req.Sender == null)
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Not a received request");
            Message copy = ((Message)reply).Copy(true);
            CountTx(copy);
            req.Sender.CompleteRequest(req.RequestId, copy);
            return ReturnCode.TALVOVIO_OK;
        }

        private void CompleteRequest(string id, Message reply)
        {
            lock (m_requests)
            {
                PendingRequest pending;
                if (m_requests.TryGetValue(id, out pending) && pending.Reply == null)
                {
                    pending.Reply = reply;
                    Count(m_rx, (int)Stats_Rx.REPLIES_RECEIVED, 1);
                    pending.Done.Set();
                    return;
                }
            }
            reply.Dispose();
        }

        public ReturnCode Subscribe(IEndpoint endpoint, ISubscription subscription, int flags, object correlationKey)
        {
            return UpdateSubscription(endpoint, subscription, null, true, !m_props.IgnoreDuplicateSubscriptionError);
        }

        public ReturnCode Unsubscribe(IEndpoint endpoint, ISubscription subscription, int flags, object correlationKey)
        {
            return UpdateSubscription(endpoint, subscription, null, false, false);
        }

        public ReturnCode Subscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey)
        {
            DispatchTarget target = (DispatchTarget)dispatchTarget;
            return UpdateSubscription(null, target.Subscription, target, true, !m_props.IgnoreDuplicateSubscriptionError);
        }

        public ReturnCode Unsubscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey)
        {
            DispatchTarget target = (DispatchTarget)dispatchTarget;
            return UpdateSubscription(null, target.Subscription, target, false, false);
        }

        /// <summary>
        /// Adds (add) or removes a subscription of this session, of another client, or of a queue.
        /// </summary>
        internal ReturnCode UpdateSubscription(IEndpoint endpoint, ISubscription subscription, DispatchTarget target, bool add, bool refuseDuplicate)
        {
            CheckConnected();
            lock (m_router.Lock)
            {
                if (endpoint is IQueue)
                {
                    RouterEndpoint queue = FindQueue(endpoint.Name);
                    ITopic topic = subscription as ITopic;
                    if (topic == null)
                        throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "A queue takes topic subscriptions only");
                    queue.Topics.Remove(topic.Name);
                    if (add)
                        queue.Topics.Add(topic.Name);
                    return ReturnCode.TALVOVIO_OK;
                }
                Session session = endpoint == null ? this : m_router.FindSession(endpoint.Name);
                if (session == null || (endpoint != null && !(endpoint is ClientNameEndpoint)))
                    throw Errors.Fail(SDKErrorSubcode.UNKNOWN_CLIENT_NAME, 400, "No connected client named '{0}'", endpoint.Name);
                Subscription sub = new Subscription(subscription, target);
                int index = session.Subscriptions.FindIndex(sub.SameAs);
                if (add && index < 0)
                    session.Subscriptions.Add(sub);
                else if (add && refuseDuplicate)
                    throw Errors.Fail(SDKErrorSubcode.SUBSCRIPTION_ALREADY_PRESENT, 400, "Subscription already exists");
                else if (!add && index >= 0)
                    session.Subscriptions.RemoveAt(index);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode Unsubscribe(ITopicEndpoint topicEndpoint, object correlationKey)
        {
            CheckConnected();
            lock (m_router.Lock)
            {
                RouterEndpoint e = m_router.FindTopicEndpoint(topicEndpoint.Name);
                if (e == null)
                    throw Errors.Fail(SDKErrorSubcode.UNKNOWN_TOPIC_ENDPOINT_NAME, 503, "Unknown topic endpoint '{0}'", topicEndpoint.Name);
                e.Topics.Clear();
                e.Clear();
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public IDispatchTarget CreateDispatchTarget(ISubscription subscription, EventHandler<MessageEventArgs> messageHandler)
        {
            return new DispatchTarget(this, subscription, messageHandler);
        }

        public IFlow CreateFlow(FlowProperties flowProps, IEndpoint endpoint, ISubscription subscription,
            EventHandler<MessageEventArgs> messageHandler, EventHandler<FlowEventArgs> flowHandler, EndpointProperties endpointProps = null)
        {
            return Flow.Bind(this, null, flowProps, endpoint, subscription, messageHandler, flowHandler, endpointProps);
        }

        public ITopic CreateTemporaryTopic()
        {
            return new Topic(String.Format("#tmp/topic/{0}/{1}", m_clientName, Interlocked.Increment(ref s_tempTopics)), false);
        }

        /// <summary>
        /// A non-durable topic endpoint; the router names it when its flow is bound.
        /// </summary>
        public ITopicEndpoint CreateNonDurableTopicEndpoint()
        {
            return new TopicEndpoint(null, false);
        }

        /// <summary>
        /// A temporary queue; the router names it when its flow is bound.
        /// </summary>
        public IQueue CreateTemporaryQueue()
        {
            return new Queue(null, false);
        }

        public ReturnCode Provision(IEndpoint endpoint, EndpointProperties props, int flags, object correlationKey)
        {
            CheckConnected();
            lock (m_router.Lock)
            {
                m_router.Provision(endpoint, props, flags);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode Deprovision(IEndpoint endpoint, int flags, object correlationKey)
        {
            CheckConnected();
            lock (m_router.Lock)
            {
                m_router.Deprovision(endpoint, flags);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public IBrowser CreateBrowser(IEndpoint queue, BrowserProperties props)
        {
            CheckConnected();
            lock (m_router.Lock)
            {
                return new Browser(FindQueue(queue.Name), Selector.Parse(props.Selector));
            }
        }

        public ITransactedSession CreateTransactedSession(TransactedSessionProperties props)
        {
            CheckConnected();
            TransactedSession tx = new TransactedSession(this);
            lock (m_txSessions)
            {
                m_txSessions.Add(tx);
            }
            return tx;
        }

        public ICacheSession CreateCacheSession(CacheSessionProperties props)
        {
            CacheSession cache = new CacheSession(this, (CacheSessionProperties)props.Clone());
            lock (m_cacheSessions)
            {
                m_cacheSessions.Add(cache);
            }
            return cache;
        }

        public override string ToString()
        {
            return String.Format("Session '{0}' on host '{1}' ({2})", m_clientName, m_props.Host, m_connected ? "connected" : "not connected");
        }

        internal void CheckConnected()
        {
            if (!m_connected)
                FinishConnect(false);
            if (!m_connected)
                throw Errors.Fail(SDKErrorSubcode.SESSION_NOT_ESTABLISHED, 0, "Session '{0}' is not connected", m_clientName);
        }

        /// <summary>
        /// The queue of that name, durable or temporary; refused when there is none.
        /// </summary>
        internal RouterEndpoint FindQueue(string name)
        {
            RouterEndpoint queue = m_router.FindQueue(name);
            if (queue == null)
                throw Errors.Fail(SDKErrorSubcode.UNKNOWN_QUEUE_NAME, 503, "Unknown Queue '{0}'", name);
            return queue;
        }

        /// <summary>
        /// The router's own copy of a message about to be sent.
        /// </summary>
        internal Message Snapshot(IMessage message)
        {
            CheckConnected();
            Message msg = message as Message;
            if (msg == null || msg.Destination == null)
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Message has no destination");
            return msg.Copy(false);
        }

        /// <summary>
        /// Resolves and applies a message on the router; returns the refusal, or null.
        /// </summary>
        internal SDKErrorInfo Publish(Message snap)
        {
            List<RouterEndpoint> targets = new List<RouterEndpoint>();
            lock (m_router.Lock)
            {
                SDKErrorInfo error = m_router.Resolve(snap, targets);
                if (error == null)
                    m_router.Apply(this, snap, targets);
                return error;
            }
        }

        /// <summary>
        /// Hands a copy of the router's message to this session's handler (or the dispatch
        /// target's) on the dispatch thread, unless wanted says no by then.
        /// </summary>
        internal void Deliver(Message snap, DispatchTarget target, List<long> consumerIds, MessageCacheStatus status, Func<bool> wanted)
        {
            CountRx(snap, status);
            m_context.Post(() =>
            {
                if (!m_connected || (wanted != null && !wanted()))
                    return;
                Message copy = snap.Copy(true);
                copy.ConsumerIdList = consumerIds;
                copy.CacheStatus = status;
                Context.Hand(target != null ? target.Handler : m_msgHandler, this, copy);
            });
        }

        /// <summary>
        /// Hands a session event to the session handler on the dispatch thread, setting that
        /// thread's last error first when info is given.
        /// </summary>
        internal void Raise(SessionEvent sessionEvent, SDKErrorInfo info, object correlationKey)
        {
            m_context.Post(() =>
            {
                if (m_disposed || m_sessionHandler == null)
                    return;
                if (info != null)
                    Errors.SetLast(info);
                m_sessionHandler(this, new SessionEventArgs(sessionEvent, info, correlationKey));
            });
        }

        internal void CountTx(Message snap)
        {
            Count(m_tx, (int)Stats_Tx.TOTAL_DATA_MSGS, 1);
            Count(m_tx, (int)Stats_Tx.TOTAL_DATA_BYTES, snap.Size);
            Count(m_tx, snap.DeliveryMode == MessageDeliveryMode.Direct ? (int)Stats_Tx.DIRECT_MSGS : (int)Stats_Tx.GUARANTEED_MSGS, 1);
        }

        internal void CountRx(Message snap, MessageCacheStatus status)
        {
            Count(m_rx, (int)Stats_Rx.TOTAL_DATA_MSGS, 1);
            Count(m_rx, (int)Stats_Rx.TOTAL_DATA_BYTES, snap.Size);
            Count(m_rx, snap.DeliveryMode == MessageDeliveryMode.Direct ? (int)Stats_Rx.DIRECT_MSGS : (int)Stats_Rx.GUARANTEED_MSGS, 1);
            if (status == MessageCacheStatus.CACHED)
                Count(m_rx, (int)Stats_Rx.CACHED_MSGS, 1);
        }

        internal void AddFlow(Flow flow)
        {
            lock (m_flows)
            {
                m_flows.Add(flow);
            }
        }

        internal void RemoveFlow(Flow flow)
        {
            lock (m_flows)
            {
                m_flows.Remove(flow);
            }
        }

        internal void RemoveTransactedSession(TransactedSession tx)
        {
            lock (m_txSessions)
            {
                m_txSessions.Remove(tx);
            }
        }

        internal void RemoveCacheSession(CacheSession cache)
        {
            lock (m_cacheSessions)
            {
                m_cacheSessions.Remove(cache);
            }
        }

        private static void Count(long[] counters, int index, long value)
        {
            Interlocked.Add(ref counters[index], value);
        }

        private static IDictionary<T, long> ReadStats<T>(long[] counters) where T : struct, Enum
        {
            Dictionary<T, long> stats = new Dictionary<T, long>();
            foreach (T key in Enum.GetValues(typeof(T)))
                stats[key] = Interlocked.Read(ref counters[Convert.ToInt32(key)]);
            return stats;
        }

        private static List<T> Snapshot<T>(List<T> list)
        {
            lock (list)
            {
                return new List<T>(list);
            }
        }
    }
}
