// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// The in-process message router, one per SessionProperties.Host. It holds the connected
    /// sessions by client name, durable and temporary queues and topic endpoints, the replay log and
    /// the per-topic cache. All of its state is guarded by Lock; the work runs in the calling thread
    /// and only messages and events are handed to the contexts' dispatch threads.
    /// </summary>
    internal sealed class Router
    {
        private const int MAX_LOGGED_MSGS = 100000;
        private const int MAX_CACHED_MSGS_PER_TOPIC = 10000;

        private static Dictionary<string, Router> s_routers = new Dictionary<string, Router>();
        private static Dictionary<CapabilityType, object> s_features = new Dictionary<CapabilityType, object>();

        internal readonly object Lock = new object();
        private Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();
        private Dictionary<string, RouterEndpoint> m_queues = new Dictionary<string, RouterEndpoint>();
        private Dictionary<string, RouterEndpoint> m_topicEndpoints = new Dictionary<string, RouterEndpoint>();
        private Queue<Message> m_log = new Queue<Message>();
        private Dictionary<string, TopicCache> m_cache = new Dictionary<string, TopicCache>();
        private string m_group;
        private long m_nextMsgId;
        private long m_nextTempId;
        private long m_deliverToOneTurn;

        /// <summary>
        /// Messages published on one topic, numbered from 1.
        /// </summary>
        private class TopicCache
        {
            internal long LastSeq;
            internal Queue<KeyValuePair<long, Message>> Msgs = new Queue<KeyValuePair<long, Message>>();
        }

        static Router()
        {
            CapabilityType[] yes = { CapabilityType.PubGuaranteedMessaging, CapabilityType.GuaranteedMessaging,
                CapabilityType.Browser, CapabilityType.XpePublish, CapabilityType.LocalTransaction, CapabilityType.Xml,
                CapabilityType.TemporaryEndpoint, CapabilityType.ActiveFlowIndication, CapabilityType.CAPABILITY_PERSISTENCE,
                CapabilityType.CAPABILITY_DURABILITY, CapabilityType.CAPABILITY_TEMP_ENDPOINTS, CapabilityType.CAPABILITY_XPE_SUBSCRIPTIONS };
            foreach (CapabilityType c in Enum.GetValues(typeof(CapabilityType)))
                s_features[c] = Array.IndexOf(yes, c) >= 0;
            s_features[CapabilityType.SubscriberLocalPriority] = 1;
            s_features[CapabilityType.SubscriberNetworkPriority] = 1;
            s_features[CapabilityType.MaxCompression] = 0;
            s_features[CapabilityType.MinXmlCompressionSize] = 0;
            s_features[CapabilityType.MaxReconnectTimeInSec] = 0;
            s_features[CapabilityType.MaxReconnectRetries] = 0;
            s_features[CapabilityType.MaxSubscriberWindowSize] = 255;
            s_features[CapabilityType.CreateQueueUsingRR] = 0;
        }

        private Router(int index)
        {
            m_group = index.ToString("x5");
        }

        /// <summary>
        /// The router of a host, created on first use.
        /// </summary>
        internal static Router Get(string host)
        {
            lock (s_routers)
            {
                Router router;
                if (!s_routers.TryGetValue(host, out router))
                {
                    router = new Router(s_routers.Count + 1);
                    s_routers[host] = router;
                }
                return router;
            }
        }

        /// <summary>
        /// The router's feature table: true/false, or a number for valued capabilities.
        /// </summary>
        internal static object Feature(CapabilityType capability)
        {
            return s_features[capability];
        }

        internal void AddSession(string name, Session session)
        {
            if (m_sessions.ContainsKey(name))
                throw Errors.Fail(SDKErrorSubcode.CLIENT_NAME_ALREADY_IN_USE, 403, "Client name '{0}' already in use", name);
            m_sessions[name] = session;
        }

        internal void RemoveSession(string name)
        {
            m_sessions.Remove(name);
        }

        internal Session FindSession(string name)
        {
            return m_sessions.GetValueOrDefault(name ?? "");
        }

        internal RouterEndpoint FindQueue(string name)
        {
            return m_queues.GetValueOrDefault(name ?? "");
        }

        internal RouterEndpoint FindTopicEndpoint(string name)
        {
            return m_topicEndpoints.GetValueOrDefault(name ?? "");
        }

        /// <summary>
        /// A temporary queue or non-durable topic endpoint under a unique generated name.
        /// </summary>
        internal RouterEndpoint CreateTemp(bool isQueue, EndpointProperties props)
        {
            string name = String.Format("#tmp/{0}/{1}/{2}", isQueue ? "queue" : "te", m_group, ++m_nextTempId);
            RouterEndpoint e = new RouterEndpoint(this, name, isQueue, false, props);
            (isQueue ? m_queues : m_topicEndpoints)[name] = e;
            return e;
        }

        /// <summary>
        /// Deletes an endpoint; its flows get DownError with info unless info is null.
        /// </summary>
        internal void RemoveEndpoint(RouterEndpoint e, SDKErrorInfo info)
        {
            (e.IsQueue ? m_queues : m_topicEndpoints).Remove(e.Name);
            e.Close(info);
        }

        internal void Provision(IEndpoint endpoint, EndpointProperties props, int flags)
        {
            Dictionary<string, RouterEndpoint> map = EndpointMap(endpoint);
            if (map.ContainsKey(endpoint.Name))
            {
                if ((flags & ProvisionFlag.IgnoreErrorIfEndpointAlreadyExists) != 0)
                    return;
                throw Errors.Fail(SDKErrorSubcode.ENDPOINT_ALREADY_EXISTS, 400, "Endpoint '{0}' already exists", endpoint.Name);
            }
            map[endpoint.Name] = new RouterEndpoint(this, endpoint.Name, endpoint is IQueue, true, props);
        }

        internal void Deprovision(IEndpoint endpoint, int flags)
        {
            RouterEndpoint e;
            if (!EndpointMap(endpoint).TryGetValue(endpoint.Name, out e))
            {
                if ((flags & ProvisionFlag.IgnoreErrorIfEndpointDoesNotExist) != 0)
                    return;
                throw Errors.Fail(endpoint is IQueue ? SDKErrorSubcode.UNKNOWN_QUEUE_NAME : SDKErrorSubcode.UNKNOWN_TOPIC_ENDPOINT_NAME,
                    503, "Unknown endpoint '{0}'", endpoint.Name);
            }
            RemoveEndpoint(e, Errors.Info(SDKErrorSubcode.UNKNOWN_QUEUE_NAME, 503, "Endpoint '{0}' was deleted", e.Name));
        }

        private Dictionary<string, RouterEndpoint> EndpointMap(IEndpoint endpoint)
        {
            if (endpoint is IQueue)
                return m_queues;
            if (endpoint is ITopicEndpoint)
                return m_topicEndpoints;
            throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Not a queue or topic endpoint: {0}", endpoint);
        }

        /// <summary>
        /// Finds the endpoints a message goes into (the destination queue, or for a guaranteed
        /// message to a topic every endpoint attracting it). Returns the refusal, or null.
        /// </summary>
        internal SDKErrorInfo Resolve(Message snap, List<RouterEndpoint> targets)
        {
            IQueue queue = snap.Destination as IQueue;
            if (queue != null)
            {
                RouterEndpoint e = FindQueue(queue.Name);
                if (e == null)
                    return Errors.Info(SDKErrorSubcode.UNKNOWN_QUEUE_NAME, 503, "Unknown Queue '{0}'", queue.Name);
                targets.Add(e);
            }
            else if (snap.DeliveryMode != MessageDeliveryMode.Direct)
            {
                string topic = snap.Destination.Name;
                foreach (RouterEndpoint e in m_queues.Values)
                {
                    if (e.Attracts(topic))
                        targets.Add(e);
                }
                foreach (RouterEndpoint e in m_topicEndpoints.Values)
                {
                    if (e.Attracts(topic))
                        targets.Add(e);
                }
            }
            foreach (RouterEndpoint e in targets)
            {
                if (e.Props.MaxMsgSize > 0 && snap.Size > e.Props.MaxMsgSize)
                {
                    return Errors.Info(SDKErrorSubcode.MESSAGE_TOO_LARGE, 400, "Message of {0} bytes larger than max size {1} of '{2}'",
                        snap.Size, e.Props.MaxMsgSize, e.Name);
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a message resolved by Resolve: numbers and logs a guaranteed one, spools it into
        /// its endpoints, keeps a direct one in the topic cache, and delivers a topic message to the
        /// matching direct subscribers.
        /// </summary>
        internal void Apply(Session sender, Message snap, List<RouterEndpoint> targets)
        {
            snap.Sender = sender;
            snap.SendTime = DateTime.UtcNow;
            if (snap.DeliveryMode != MessageDeliveryMode.Direct)
            {
                snap.ADMessageId = ++m_nextMsgId;
                snap.ReplicationGroupMessageId = new ReplicationGroupMessageId(m_group, snap.ADMessageId);
                m_log.Enqueue(snap);
                if (m_log.Count > MAX_LOGGED_MSGS)
                    m_log.Dequeue();
            }
            foreach (RouterEndpoint e in targets)
                e.Enqueue(snap, true);
            ITopic topic = snap.Destination as ITopic;
            if (topic != null)
            {
                if (snap.DeliveryMode == MessageDeliveryMode.Direct && snap.RequestId == null)
                    AddToCache(topic.Name, snap);
                RouteDirect(snap, topic.Name);
            }
        }

        /// <summary>
        /// Hands a topic message to each session with a matching subscription, once per session, to
        /// a matching dispatch target where there is one; a deliver-to-one message to one of them
        /// (and to those subscribed to receive all deliver-to-one messages).
        /// </summary>
        private void RouteDirect(Message snap, string topic)
        {
            XPathNavigator doc = null;
            bool parsed = false;
            List<Session> all = new List<Session>();
            List<Session> sessions = new List<Session>();
            List<DispatchTarget> targets = new List<DispatchTarget>();
            List<List<long>> cids = new List<List<long>>();
            foreach (Session session in m_sessions.Values)
            {
                if (session == snap.Sender && session.NoLocal)
                    continue;
                bool matched = false;
                bool receiveAll = false;
                DispatchTarget target = null;
                List<long> ids = null;
                foreach (Subscription sub in session.Subscriptions)
                {
                    if (sub.Xpe != null)
                    {
                        if (!parsed)
                        {
                            doc = ParseXml(snap.XmlContent);
                            parsed = true;
                        }
                        if (!sub.Xpe.Matches(doc))
                            continue;
                        ids = ids ?? new List<long>();
                        ids.Add(sub.Xpe.ConsumerId);
                    }
                    else if (!TopicMatches(sub.TopicName, topic))
                        continue;
                    matched = true;
                    receiveAll |= sub.ReceiveAllDeliverToOne;
                    target = target ?? sub.Target;
                }
                if (matched)
                {
                    if (snap.DeliverToOne && receiveAll)
                        all.Add(session);
                    sessions.Add(session);
                    targets.Add(target);
                    cids.Add(ids);
                }
            }
            for (int i = 0; i < sessions.Count; i++)
            {
                bool chosen = !snap.DeliverToOne || all.Contains(sessions[i]) || i == (int)(m_deliverToOneTurn % sessions.Count);
                if (chosen)
                    sessions[i].Deliver(snap, targets[i], cids[i], Cache.MessageCacheStatus.LIVE, null);
            }
            if (snap.DeliverToOne)
                m_deliverToOneTurn++;
        }

        private static XPathNavigator ParseXml(byte[] xml)
        {
            if (xml == null || xml.Length == 0)
                return null;
            try
            {
                return new XPathDocument(new MemoryStream(xml)).CreateNavigator();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the endpoint's messages by the logged messages it would have attracted, from
        /// the start location on (after the given message id).
        /// </summary>
        internal void Replay(RouterEndpoint e, IReplayStartLocation from)
        {
            e.Clear();
            ReplayStartLocation location = from as ReplayStartLocation;
            ReplicationGroupMessageId afterId = from as ReplicationGroupMessageId;
            foreach (Message snap in m_log)
            {
                bool inRange = afterId != null ? snap.ReplicationGroupMessageId.Compare(afterId) > 0
                    : (location.From == null || snap.SendTime >= location.From.Value.ToUniversalTime());
                IQueue queue = snap.Destination as IQueue;
                bool attracted = queue != null ? (e.IsQueue && queue.Name == e.Name) : e.Attracts(snap.Destination.Name);
                if (inRange && attracted)
                    e.Enqueue(snap, false);
            }
        }

        private void AddToCache(string topic, Message snap)
        {
            TopicCache cache;
            if (!m_cache.TryGetValue(topic, out cache))
            {
                cache = new TopicCache();
                m_cache[topic] = cache;
            }
            cache.Msgs.Enqueue(new KeyValuePair<long, Message>(++cache.LastSeq, snap));
            if (cache.Msgs.Count > MAX_CACHED_MSGS_PER_TOPIC)
                cache.Msgs.Dequeue();
        }

        /// <summary>
        /// The cached messages of every topic matching pattern: per topic the newest maxPerTopic
        /// (0: all) younger than maxAgeSecs (0: any age) numbered minSeq..maxSeq (-1: open), oldest
        /// first.
        /// </summary>
        internal List<Message> CacheLookup(string pattern, int maxPerTopic, int maxAgeSecs, long minSeq, long maxSeq)
        {
            List<Message> result = new List<Message>();
            DateTime oldest = maxAgeSecs > 0 ? DateTime.UtcNow.AddSeconds(-maxAgeSecs) : DateTime.MinValue;
            foreach (KeyValuePair<string, TopicCache> pair in m_cache)
            {
                if (!TopicMatches(pattern, pair.Key))
                    continue;
                List<Message> found = new List<Message>();
                foreach (KeyValuePair<long, Message> entry in pair.Value.Msgs)
                {
                    if (entry.Value.SendTime >= oldest && (minSeq < 0 || entry.Key >= minSeq) && (maxSeq < 0 || entry.Key <= maxSeq))
                        found.Add(entry.Value);
                }
                int skip = maxPerTopic > 0 ? Math.Max(0, found.Count - maxPerTopic) : 0;
                result.AddRange(found.GetRange(skip, found.Count - skip));
            }
            return result;
        }

        /// <summary>
        /// Topic matching: levels split on '/'; '*' matches one level, 'ab*' a level beginning
        /// 'ab', and a final '>' one or more levels.
        /// </summary>
        internal static bool TopicMatches(string pattern, string topic)
        {
            string[] p = pattern.Split('/');
            string[] t = topic.Split('/');
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i] == ">" && i == p.Length - 1)
                    return t.Length > i;
                if (i >= t.Length)
                    return false;
                bool ok = p[i].EndsWith("*") ? t[i].StartsWith(p[i].Substring(0, p[i].Length - 1), StringComparison.Ordinal) : p[i] == t[i];
                if (!ok)
                    return false;
            }
            return p.Length == t.Length;
        }
    }

    /// <summary>
    /// A message on an endpoint. InFlight is the flow it was handed to and not yet taken by (or,
    /// under a transaction, not yet committed by).
    /// </summary>
    internal sealed class Spooled
    {
        internal Message Msg;
        internal RouterEndpoint Endpoint;
        internal long Seq;
        internal Flow InFlight;
        /// <summary>
        /// Counts the times the message was handed to a flow; only the latest hand-over delivers.
        /// </summary>
        internal long Posts;
        internal bool Redelivered;
        internal bool Removed;
    }

    /// <summary>
    /// A queue or topic endpoint on the router: its topic subscriptions, its messages in order and
    /// its bound flows. An exclusive endpoint delivers to its first flow only; a non-exclusive one
    /// round-robin. Called with the router's lock held.
    /// </summary>
    internal sealed class RouterEndpoint
    {
        private Router m_router;
        private long m_lastSeq;
        private int m_turn;

        internal RouterEndpoint(Router router, string name, bool isQueue, bool durable, EndpointProperties props)
        {
            m_router = router;
            Name = name;
            IsQueue = isQueue;
            Durable = durable;
            Props = props == null ? new EndpointProperties() : (EndpointProperties)props.Clone();
            Handle = isQueue ? (IEndpoint)new Queue(name, durable) : new TopicEndpoint(name, durable);
            Topics = new List<string>();
            Spool = new List<Spooled>();
            Flows = new List<Flow>();
        }

        internal string Name { get; private set; }
        internal bool IsQueue { get; private set; }
        internal bool Durable { get; private set; }
        internal EndpointProperties Props { get; private set; }
        internal IEndpoint Handle { get; private set; }
        internal Router Router { get { return m_router; } }
        internal List<string> Topics { get; private set; }
        internal List<Spooled> Spool { get; private set; }
        internal List<Flow> Flows { get; private set; }
        internal bool Exclusive { get { return Props.AccessType != EndpointProperties.EndpointAccessType.NonExclusive; } }

        internal bool Attracts(string topic)
        {
            foreach (string pattern in Topics)
            {
                if (Router.TopicMatches(pattern, topic))
                    return true;
            }
            return false;
        }

        internal void Enqueue(Message snap, bool deliver)
        {
            Spooled s = new Spooled { Msg = snap, Endpoint = this, Seq = ++m_lastSeq };
            Spool.Add(s);
            if (deliver)
                TryDeliver(s);
        }

        internal void Remove(Spooled s)
        {
            if (!s.Removed)
            {
                s.Removed = true;
                Spool.Remove(s);
            }
        }

        internal void Clear()
        {
            foreach (Spooled s in Spool)
                s.Removed = true;
            Spool.Clear();
        }

        /// <summary>
        /// Offers every message not in flight to the flows, in order.
        /// </summary>
        internal void Pump()
        {
            foreach (Spooled s in Spool)
            {
                if (s.InFlight == null)
                    TryDeliver(s);
            }
        }

        private void TryDeliver(Spooled s)
        {
            int n = Flows.Count;
            for (int i = 0; i < (Exclusive ? Math.Min(n, 1) : n); i++)
            {
                Flow flow = Flows[(m_turn + i) % n];
                if (flow.Accepts(s.Msg))
                {
                    m_turn = Exclusive ? 0 : (m_turn + i + 1) % n;
                    s.InFlight = flow;
                    flow.Post(s);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds a flow: with active flow indication it learns whether it is the one receiving.
        /// </summary>
        internal void Bind(Flow flow)
        {
            Flows.Add(flow);
            flow.Event(!Exclusive || Flows.Count == 1 ? FlowEvent.FlowActive : FlowEvent.FlowInactive, null);
            m_turn = 0;
            Pump();
        }

        /// <summary>
        /// Removes a flow: messages handed to it and not yet taken are offered again, and on an
        /// exclusive endpoint the next flow becomes the active one.
        /// </summary>
        internal void Unbind(Flow flow)
        {
            foreach (Spooled s in Spool)
            {
                if (s.InFlight == flow)
                    s.InFlight = null;
            }
            bool wasActive = Exclusive && Flows.Count > 0 && Flows[0] == flow;
            Flows.Remove(flow);
            m_turn = 0;
            if (wasActive && Flows.Count > 0)
                Flows[0].Event(FlowEvent.FlowActive, null);
            Pump();
        }

        /// <summary>
        /// The endpoint is deleted: its messages go, its flows are told (when info is set).
        /// </summary>
        internal void Close(SDKErrorInfo info)
        {
            Clear();
            foreach (Flow flow in Flows.ToArray())
                flow.Detach(info);
            Flows.Clear();
        }
    }

    /// <summary>
    /// A selector: comparisons of a user property with a literal, name = 'text' or name = number,
    /// joined by AND.
    /// </summary>
    internal sealed class Selector
    {
        private static readonly Regex s_term = new Regex(
            @"^\s*([A-Za-z_$][A-Za-z0-9_$.]*)\s*=\s*(?:'((?:[^']|'')*)'|([-+]?[0-9]+(?:\.[0-9]+)?))\s*$");
        private List<KeyValuePair<string, object>> m_terms = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Null for an empty selector; refuses any other form.
        /// </summary>
        internal static Selector Parse(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
                return null;
            Selector selector = new Selector();
            foreach (string part in Regex.Split(text, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match m = s_term.Match(part);
                if (!m.Success)
                    throw Errors.Fail(SDKErrorSubcode.INVALID_SELECTOR, 400, "Invalid selector '{0}'", text);
                object literal = m.Groups[2].Success ? (object)m.Groups[2].Value.Replace("''", "'")
                    : Double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                selector.m_terms.Add(new KeyValuePair<string, object>(m.Groups[1].Value, literal));
            }
            return selector;
        }

        internal bool Matches(Message msg)
        {
            foreach (KeyValuePair<string, object> term in m_terms)
            {
                object value = msg.UserMap == null ? null : msg.UserMap.Get(term.Key);
                bool ok = term.Value is string ? term.Value.Equals(value)
                    : (value is int || value is long) && Convert.ToDouble(value) == (double)term.Value;
                if (!ok)
                    return false;
            }
            return true;
        }
    }
}
