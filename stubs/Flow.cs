// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BrireRen.Talvovio.Messaging.Cache;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Where a replay starts: ReplayStartLocation (beginning or a date) or a replication group
    /// message id (the replay starts after that message).
    /// </summary>
    public interface IReplayStartLocation
    {
    }

    /// <summary>
    /// The id the router gives a guaranteed message; ToString and
    /// ContextFactory.CreateReplicationGroupMessageId convert it to text and back.
    /// </summary>
    public interface IReplicationGroupMessageId : IReplayStartLocation
    {
        /// <summary>
        /// Negative, zero or positive as this id is before, equal to or after the other.
        /// </summary>
        int Compare(IReplicationGroupMessageId other);
    }

    /// <summary>
    /// Replay from the beginning of the log, or from messages sent at or after a date.
    /// </summary>
    public sealed class ReplayStartLocation : IReplayStartLocation
    {
        private ReplayStartLocation(DateTime? from) { From = from; }

        public static ReplayStartLocation Beginning { get { return new ReplayStartLocation(null); } }

        public static ReplayStartLocation Date(DateTime from) { return new ReplayStartLocation(from); }

        internal DateTime? From { get; private set; }
    }

    /// <summary>
    /// Text form "rmid1:&lt;router group, 5 hex digits&gt;-&lt;message number, 16 hex digits&gt;".
    /// </summary>
    internal sealed class ReplicationGroupMessageId : IReplicationGroupMessageId
    {
        private static readonly Regex s_format = new Regex("^rmid1:([0-9a-f]{5})-([0-9a-f]{16})$");
        private string m_group;
        private long m_id;

        internal ReplicationGroupMessageId(string group, long id)
        {
            m_group = group;
            m_id = id;
        }

        internal static ReplicationGroupMessageId Parse(string text)
        {
            Match m = s_format.Match(text ?? "");
            if (!m.Success)
                throw Errors.Fail(SDKErrorSubcode.INVALID_REPLICATION_GROUP_MESSAGE_ID, 0, "Not a replication group message id: '{0}'", text);
            return new ReplicationGroupMessageId(m.Groups[1].Value, Int64.Parse(m.Groups[2].Value, NumberStyles.HexNumber));
        }

        public int Compare(IReplicationGroupMessageId other)
        {
            ReplicationGroupMessageId o = (ReplicationGroupMessageId)other;
            int c = String.CompareOrdinal(m_group, o.m_group);
            return c != 0 ? c : m_id.CompareTo(o.m_id);
        }

        public override string ToString()
        {
            return String.Format("rmid1:{0}-{1:x16}", m_group, m_id);
        }
    }

    /// <summary>
    /// Options of a flow. NoLocal, Selector and ReplayStartLocationEx have effect; window, ack
    /// and reconnect settings are kept.
    /// </summary>
    public class FlowProperties : ICloneable
    {
        public bool BindBlocking { get; set; } = true;
        public bool NoLocal { get; set; }
        public bool ActiveFlowInd { get; set; }
        public int WindowSize { get; set; } = 255;
        public int AckTimerInMsecs { get; set; }
        public int AckThreshold { get; set; }
        public int MaxReconnectTries { get; set; }
        public int ReconnectRetryIntervalMs { get; set; }
        public string Selector { get; set; }
        public IReplayStartLocation ReplayStartLocationEx { get; set; }

        public object Clone() { return MemberwiseClone(); }
    }

    /// <summary>
    /// Options of a queue or topic endpoint. AccessType (exclusive unless NonExclusive) and
    /// MaxMsgSize (0: no limit) are enforced; the others are kept.
    /// </summary>
    public class EndpointProperties : ICloneable
    {
        public enum EndpointAccessType
        {
            Exclusive,
            NonExclusive
        }

        public enum EndpointPermission
        {
            None,
            ReadOnly,
            Consume,
            ModifyTopic,
            Delete
        }

        public enum EndpointDiscardBehavior
        {
            NotifySenderOn,
            NotifySenderOff
        }

        public EndpointAccessType? AccessType { get; set; }
        public int MaxMsgSize { get; set; }
        public int Quota { get; set; }
        public EndpointPermission? Permission { get; set; }
        public bool RespectsMsgTTL { get; set; }
        public EndpointDiscardBehavior? DiscardBehavior { get; set; }
        public int MaxMsgRedelivery { get; set; }

        public object Clone() { return MemberwiseClone(); }
    }

    /// <summary>
    /// A flow event; the last error is set on the dispatch thread before a DownError.
    /// </summary>
    public class FlowEventArgs : EventArgs
    {
        public FlowEventArgs(FlowEvent flowEvent, SDKErrorInfo info)
        {
            Event = flowEvent;
            ResponseCode = info == null ? 0 : info.ResponseCode;
            Info = info == null ? "" : info.ErrorStr;
        }
        public FlowEvent Event { get; private set; }
        public int ResponseCode { get; private set; }
        public string Info { get; private set; }
        public override string ToString()
        {
            return String.Format("FlowEvent {0}, ResponseCode {1}, Info '{2}'", Event, ResponseCode, Info);
        }
    }

    /// <summary>
    /// A flow: the messages of one endpoint, handed to its handler with the flow as sender.
    /// </summary>
    public interface IFlow : IDisposable
    {
        IEndpoint GetEndpoint();
        IDestination GetDestination();
        ReturnCode Start();
        ReturnCode Stop();
        /// <summary>
        /// Adds the target's topic to the flow's queue; messages matching it go to the target's
        /// handler.
        /// </summary>
        ReturnCode Subscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey);
        ReturnCode Unsubscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey);
    }

    /// <summary>
    /// The flow implementation. A message leaves its endpoint when handed to the handler, or,
    /// under a transacted session, when the transaction commits.
    /// </summary>
    internal sealed class Flow : IFlow
    {
        private Session m_session;
        private TransactedSession m_tx;
        private FlowProperties m_props;
        private Selector m_selector;
        private EventHandler<MessageEventArgs> m_msgHandler;
        private EventHandler<FlowEventArgs> m_flowHandler;
        private RouterEndpoint m_endpoint;
        private IEndpoint m_handle;
        private IDestination m_destination;
        private List<DispatchTarget> m_targets = new List<DispatchTarget>();
        private bool m_started = true;
        private bool m_closed;

        private Flow(Session session, TransactedSession tx, FlowProperties props, EventHandler<MessageEventArgs> messageHandler,
            EventHandler<FlowEventArgs> flowHandler)
        {
            m_session = session;
            m_tx = tx;
            m_props = (FlowProperties)props.Clone();
            m_msgHandler = messageHandler;
            m_flowHandler = flowHandler;
            m_selector = Selector.Parse(props.Selector);
        }

        /// <summary>
        /// Binds a flow to a provisioned queue or topic endpoint, or to a temporary one created here.
        /// </summary>
        internal static Flow Bind(Session session, TransactedSession tx, FlowProperties props, IEndpoint endpoint,
            ISubscription subscription, EventHandler<MessageEventArgs> messageHandler, EventHandler<FlowEventArgs> flowHandler,
            EndpointProperties endpointProps)
        {
            Flow flow = new Flow(session, tx, props, messageHandler, flowHandler);
            if (endpoint is SubscriberEndpoint)
            {
                flow.m_handle = endpoint;
                session.AddFlow(flow);
                return flow;
            }
            session.CheckConnected();
            Router router = session.Router;
            lock (router.Lock)
            {
                bool isQueue = endpoint is IQueue;
                RouterEndpoint e;
                if (endpoint.Name == null)
                    e = router.CreateTemp(isQueue, endpointProps);
                else if (isQueue)
                    e = session.FindQueue(endpoint.Name);
                else
                {
                    e = router.FindTopicEndpoint(endpoint.Name);
                    if (e == null)
                        throw Errors.Fail(SDKErrorSubcode.UNKNOWN_TOPIC_ENDPOINT_NAME, 503, "Unknown topic endpoint '{0}'", endpoint.Name);
                }
                ITopic topic = subscription as ITopic;
                if (topic != null && !e.Topics.Contains(topic.Name))
                {
                    if (!isQueue)
                    {
                        e.Topics.Clear();
                        e.Clear();
                    }
                    e.Topics.Add(topic.Name);
                }
                if (props.ReplayStartLocationEx != null)
                    router.Replay(e, props.ReplayStartLocationEx);
                flow.m_endpoint = e;
                flow.m_handle = e.Handle;
                flow.m_destination = isQueue ? (IDestination)e.Handle : topic;
                session.AddFlow(flow);
                if (tx != null)
                    tx.AddFlow(flow);
                e.Bind(flow);
            }
            return flow;
        }

        public IEndpoint GetEndpoint() { return m_handle; }

        public IDestination GetDestination() { return m_destination; }

        public ReturnCode Start()
        {
            SetStarted(true);
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode Stop()
        {
            SetStarted(false);
            return ReturnCode.TALVOVIO_OK;
        }

        private void SetStarted(bool started)
        {
            if (m_endpoint == null)
                return;
            lock (m_endpoint.Router.Lock)
            {
                m_started = started;
                if (started && !m_closed)
                    m_endpoint.Pump();
            }
        }

        public ReturnCode Subscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey)
        {
            return UpdateTarget((DispatchTarget)dispatchTarget, true);
        }

        public ReturnCode Unsubscribe(IDispatchTarget dispatchTarget, int flags, object correlationKey)
        {
            return UpdateTarget((DispatchTarget)dispatchTarget, false);
        }

        private ReturnCode UpdateTarget(DispatchTarget target, bool add)
        {
            ITopic topic = target.Subscription as ITopic;
            if (m_endpoint == null || !m_endpoint.IsQueue || topic == null)
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Dispatch targets take topics on queue flows only");
            lock (m_endpoint.Router.Lock)
            {
                m_targets.Remove(target);
                m_endpoint.Topics.Remove(topic.Name);
                if (add)
                {
                    m_targets.Add(target);
                    m_endpoint.Topics.Add(topic.Name);
                }
            }
            return ReturnCode.TALVOVIO_OK;
        }

        /// <summary>
        /// Unbinds the flow; a temporary endpoint goes with it, and messages of an open
        /// transaction return to the endpoint.
        /// </summary>
        public void Dispose()
        {
            if (m_endpoint == null)
            {
                m_session.RemoveFlow(this);
                return;
            }
            lock (m_endpoint.Router.Lock)
            {
                m_session.RemoveFlow(this);
                if (m_closed)
                    return;
                m_closed = true;
                if (m_tx != null)
                    m_tx.ReturnMessages(this);
                m_endpoint.Unbind(this);
                if (!m_endpoint.Durable)
                    m_endpoint.Router.RemoveEndpoint(m_endpoint, null);
            }
        }

        /// <summary>
        /// Whether this flow takes the message now (router lock held).
        /// </summary>
        internal bool Accepts(Message snap)
        {
            return m_started && !m_closed && (m_selector == null || m_selector.Matches(snap))
                && !(m_props.NoLocal && snap.Sender == m_session);
        }

        /// <summary>
        /// The endpoint was deleted under the flow.
        /// </summary>
        internal void Detach(SDKErrorInfo info)
        {
            m_closed = true;
            if (info != null)
                Event(FlowEvent.DownError, info);
        }

        /// <summary>
        /// Hands a flow event to the flow handler on the dispatch thread; active/inactive only
        /// with ActiveFlowInd.
        /// </summary>
        internal void Event(FlowEvent flowEvent, SDKErrorInfo info)
        {
            if (flowEvent != FlowEvent.DownError && !m_props.ActiveFlowInd)
                return;
            m_session.Context.Post(() =>
            {
                if (info != null)
                    Errors.SetLast(info);
                if (m_flowHandler != null)
                    m_flowHandler(this, new FlowEventArgs(flowEvent, info));
            });
        }

        /// <summary>
        /// Queues the hand-over of a spooled message (router lock held).
        /// </summary>
        internal void Post(Spooled s)
        {
            m_session.CountRx(s.Msg, MessageCacheStatus.LIVE);
            long post = ++s.Posts;
            m_session.Context.Post(() => Deliver(s, post));
        }

        private void Deliver(Spooled s, long post)
        {
            Message copy;
            EventHandler<MessageEventArgs> handler = m_msgHandler;
            lock (m_endpoint.Router.Lock)
            {
                if (s.Removed || s.InFlight != this || s.Posts != post)
                    return;
                if (m_tx == null)
                    s.Endpoint.Remove(s);
                else
                    m_tx.Delivered(s);
                copy = s.Msg.Copy(true);
                copy.Redelivered = s.Redelivered;
                foreach (DispatchTarget target in m_targets)
                {
                    if (s.Msg.Destination is ITopic && Router.TopicMatches(((ITopic)target.Subscription).Name, s.Msg.Destination.Name))
                    {
                        handler = target.Handler;
                        break;
                    }
                }
            }
            Context.Hand(handler, this, copy);
        }
    }

    /// <summary>
    /// Options of a browser: Selector has effect, the reconnect settings are kept.
    /// </summary>
    public class BrowserProperties
    {
        public int MaxReconnectTries { get; set; }
        public int ReconnectRetryIntervalMs { get; set; }
        public string Selector { get; set; }
    }

    /// <summary>
    /// Looks at the messages of a queue without taking them.
    /// </summary>
    public interface IBrowser : IDisposable
    {
        /// <summary>
        /// The next message of the queue this browser has not returned yet, or null.
        /// </summary>
        IMessage GetNextNoWait();
        /// <summary>
        /// Takes a message this browser returned off the queue.
        /// </summary>
        ReturnCode Remove(IMessage message);
    }

    /// <summary>
    /// A browser remembers the spool position of the last message it returned.
    /// </summary>
    internal sealed class Browser : IBrowser
    {
        private RouterEndpoint m_queue;
        private Selector m_selector;
        private long m_lastSeq;

        internal Browser(RouterEndpoint queue, Selector selector)
        {
            m_queue = queue;
            m_selector = selector;
        }

        public IMessage GetNextNoWait()
        {
            lock (m_queue.Router.Lock)
            {
                foreach (Spooled s in m_queue.Spool)
                {
                    if (s.Seq > m_lastSeq && (m_selector == null || m_selector.Matches(s.Msg)))
                    {
                        m_lastSeq = s.Seq;
                        Message copy = s.Msg.Copy(true);
                        copy.Redelivered = s.Redelivered;
                        copy.BrowsedEntry = s;
                        return copy;
                    }
                }
            }
            return null;
        }

        public ReturnCode Remove(IMessage message)
        {
            Spooled s = ((Message)message).BrowsedEntry as Spooled;
            if (s != null)
            {
                lock (m_queue.Router.Lock)
                {
                    s.Endpoint.Remove(s);
                }
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public void Dispose()
        {
        }
    }
}
