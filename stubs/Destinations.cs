// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Where a message is sent: a topic or a queue, known by its name.
    /// </summary>
    public interface IDestination
    {
        string Name { get; }
    }

    /// <summary>
    /// What a session or an endpoint can subscribe to: a topic or an XPE.
    /// </summary>
    public interface ISubscription
    {
    }

    /// <summary>
    /// A place on the router that holds or receives messages: a queue, a topic endpoint or a client.
    /// </summary>
    public interface IEndpoint
    {
        string Name { get; }
        bool Durable { get; }
    }

    public interface ITopic : IDestination, ISubscription
    {
    }

    public interface IQueue : IDestination, IEndpoint
    {
        new string Name { get; }
    }

    public interface ITopicEndpoint : IEndpoint
    {
    }

    /// <summary>
    /// An XPath subscription on the XML content of messages.
    /// </summary>
    public interface IXpe : ISubscription
    {
    }

    /// <summary>
    /// A subscription whose messages go to its own handler instead of the session's.
    /// </summary>
    public interface IDispatchTarget
    {
    }

    /// <summary>
    /// Topic name and the deliver-to-one option of a topic subscription.
    /// </summary>
    public class TopicProperties
    {
        public string Topic { get; set; }
        /// <summary>
        /// A subscription with this set receives every deliver-to-one message it matches.
        /// </summary>
        public bool IsReceiveAllDeliverToOne { get; set; }
    }

    /// <summary>
    /// Expression, namespace prefixes and consumer id of an XPE subscription.
    /// </summary>
    public class XpeProperties
    {
        public string Expression { get; set; }
        public IDictionary<string, string> Namespaces { get; set; }
        public long ConsumerId { get; set; }
        /// <summary>
        /// Kept; the stand-in treats every XPE as a subscription.
        /// </summary>
        public bool IsFilter { get; set; }
    }

    /// <summary>
    /// A topic by name, with the receive-all-deliver-to-one option of its subscription.
    /// </summary>
    internal sealed class Topic : ITopic
    {
        internal Topic(string name, bool receiveAllDeliverToOne)
        {
            Name = name;
            ReceiveAllDeliverToOne = receiveAllDeliverToOne;
        }
        public string Name { get; private set; }
        internal bool ReceiveAllDeliverToOne { get; private set; }
        public override string ToString() { return String.Format("Topic '{0}'", Name); }
    }

    /// <summary>
    /// A queue known by name; the router looks it up by that name, temporary queues included.
    /// A temporary queue handle has no name until its flow is bound.
    /// </summary>
    internal sealed class Queue : IQueue
    {
        internal Queue(string name, bool durable)
        {
            Name = name;
            Durable = durable;
        }
        public string Name { get; private set; }
        public bool Durable { get; private set; }
        public override string ToString() { return String.Format("Queue '{0}'", Name); }
    }

    /// <summary>
    /// A topic endpoint by name; a non-durable one has no name until its flow is bound.
    /// </summary>
    internal sealed class TopicEndpoint : ITopicEndpoint
    {
        internal TopicEndpoint(string name, bool durable)
        {
            Name = name;
            Durable = durable;
        }
        public string Name { get; private set; }
        public bool Durable { get; private set; }
        public override string ToString() { return String.Format("TopicEndpoint '{0}'", Name); }
    }

    /// <summary>
    /// Another client, by client name, for subscriptions made on its behalf.
    /// </summary>
    internal sealed class ClientNameEndpoint : IEndpoint
    {
        internal ClientNameEndpoint(string name) { Name = name; }
        public string Name { get; private set; }
        public bool Durable { get { return false; } }
    }

    /// <summary>
    /// A session's own subscriber endpoint; a flow can be bound to it, it never holds messages.
    /// </summary>
    internal sealed class SubscriberEndpoint : IEndpoint
    {
        internal SubscriberEndpoint(string name) { Name = name; }
        public string Name { get; private set; }
        public bool Durable { get { return false; } }
    }

    /// <summary>
    /// A compiled XPE subscription.
    /// </summary>
    internal sealed class Xpe : IXpe
    {
        private XPathExpression m_expr;

        internal Xpe(XpeProperties props)
        {
            Expression = props.Expression;
            ConsumerId = props.ConsumerId;
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            if (props.Namespaces != null)
            {
                foreach (KeyValuePair<string, string> pair in props.Namespaces)
                    ns.AddNamespace(pair.Key, pair.Value);
            }
            try
            {
                m_expr = XPathExpression.Compile(props.Expression, ns);
            }
            catch (Exception e)
            {
                throw Errors.Fail(SDKErrorSubcode.INVALID_XPE, 0, "Invalid XPE '{0}': {1}", props.Expression, e.Message);
            }
        }

        internal string Expression { get; private set; }
        internal long ConsumerId { get; private set; }

        /// <summary>
        /// True when the expression selects a node (or evaluates to true) on the document.
        /// </summary>
        internal bool Matches(XPathNavigator doc)
        {
            if (doc == null)
                return false;
            try
            {
                object result = doc.Evaluate(m_expr);
                if (result is XPathNodeIterator)
                    return ((XPathNodeIterator)result).MoveNext();
                return result is bool ? (bool)result : false;
            }
            catch (XPathException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A dispatch target: a subscription and the handler its messages go to.
    /// </summary>
    internal sealed class DispatchTarget : IDispatchTarget
    {
        internal DispatchTarget(Session session, ISubscription subscription, EventHandler<MessageEventArgs> handler)
        {
            Session = session;
            Subscription = subscription;
            Handler = handler;
        }
        internal Session Session { get; private set; }
        internal ISubscription Subscription { get; private set; }
        internal EventHandler<MessageEventArgs> Handler { get; private set; }
    }
}
