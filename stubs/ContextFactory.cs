// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Options of a context; the stand-in has none to set.
    /// </summary>
    public class ContextProperties
    {
    }

    /// <summary>
    /// Entry point of the API: contexts, destinations, messages, last error and allocation counts.
    /// </summary>
    public sealed class ContextFactory
    {
        /// <summary>
        /// Number of data block size classes: up to 10, 100, 1000, 10000 bytes, and larger.
        /// </summary>
        public const int NUM_MSG_QUANTA = 5;

        private static readonly ContextFactory s_instance = new ContextFactory();
        private static long[] s_allocs = new long[2];
        private static long[] s_blocks = new long[NUM_MSG_QUANTA];

        private ContextFactory()
        {
        }

        public static ContextFactory Instance { get { return s_instance; } }

        /// <summary>
        /// A context with its own dispatch thread. The handler (context events) is not used.
        /// </summary>
        public IContext CreateContext(ContextProperties props, EventHandler handler)
        {
            return new Context();
        }

        public ITopic CreateTopic(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Topic name is empty");
            return new Topic(name, false);
        }

        public ITopic CreateTopic(TopicProperties props)
        {
            ITopic topic = CreateTopic(props.Topic);
            return props.IsReceiveAllDeliverToOne ? new Topic(props.Topic, true) : topic;
        }

        /// <summary>
        /// A queue by name, durable or temporary: the router resolves the name when it is used.
        /// </summary>
        public IQueue CreateQueue(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Queue name is empty");
            return new Queue(name, true);
        }

        public ITopicEndpoint CreateDurableTopicEndpointEx(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw Errors.Fail(SDKErrorSubcode.PARAM_OUT_OF_RANGE, 0, "Topic endpoint name is empty");
            return new TopicEndpoint(name, true);
        }

        public IEndpoint CreateClientName(string name)
        {
            return new ClientNameEndpoint(name);
        }

        public IXpe CreateXpe(XpeProperties props)
        {
            return new Xpe(props);
        }

        public IEndpoint CreateSubscriberEndpoint(ISession session)
        {
            return new SubscriberEndpoint((string)session.GetProperty(SessionProperties.PROPERTY.CLIENT_NAME));
        }

        public IMessage CreateMessage()
        {
            return new Message(true);
        }

        /// <summary>
        /// Parses the text form of a replication group message id; throws when it is not one.
        /// </summary>
        public IReplicationGroupMessageId CreateReplicationGroupMessageId(string text)
        {
            return ReplicationGroupMessageId.Parse(text);
        }

        /// <summary>
        /// The last error raised on the calling thread; an OK info when there was none.
        /// </summary>
        public SDKErrorInfo GetLastSDKErrorInfo()
        {
            return Errors.Last;
        }

        /// <summary>
        /// Messages (ALLOC_MSGS) or containers (ALLOC_CONTAINERS) created and not yet disposed.
        /// </summary>
        public long GetMessageLevelStat(MessageLevelStatistic stat)
        {
            return Interlocked.Read(ref s_allocs[(int)stat]);
        }

        /// <summary>
        /// Data blocks of size class quanta held by messages not yet disposed or reset.
        /// </summary>
        public long GetQuantaLevelStat(QuantaLevelStatistic stat, int quanta)
        {
            return Interlocked.Read(ref s_blocks[quanta]);
        }

        internal static void CountAlloc(MessageLevelStatistic stat, long delta)
        {
            Interlocked.Add(ref s_allocs[(int)stat], delta);
        }

        internal static void CountBlock(byte[] block, int delta)
        {
            if (block == null)
                return;
            int quanta = 0;
            for (long limit = 10; quanta < NUM_MSG_QUANTA - 1 && block.Length > limit; limit *= 10)
                quanta++;
            Interlocked.Add(ref s_blocks[quanta], delta);
        }
    }

    /// <summary>
    /// A context: sessions created on it get their messages and events on its dispatch thread.
    /// </summary>
    public interface IContext : IDisposable
    {
        ISession CreateSession(SessionProperties props, EventHandler<MessageEventArgs> messageHandler,
            EventHandler<SessionEventArgs> sessionHandler);
    }

    /// <summary>
    /// One dispatch thread fed by a queue of actions. Handler exceptions are written to standard
    /// error and dispatch goes on. Nothing ever waits for this thread.
    /// </summary>
    internal sealed class Context : IContext
    {
        private BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private List<Session> m_sessions = new List<Session>();
        private Thread m_thread;
        private volatile bool m_disposed;

        internal Context()
        {
            m_thread = new Thread(Loop);
            m_thread.IsBackground = true;
            m_thread.Name = "ContextDispatch";
            m_thread.Start();
        }

        public ISession CreateSession(SessionProperties props, EventHandler<MessageEventArgs> messageHandler,
            EventHandler<SessionEventArgs> sessionHandler)
        {
            Session session = new Session(this, (SessionProperties)props.Clone(), messageHandler, sessionHandler);
            lock (m_sessions)
            {
                m_sessions.Add(session);
            }
            return session;
        }

        /// <summary>
        /// Queues an action for the dispatch thread; after Dispose it is dropped.
        /// </summary>
        internal void Post(Action run)
        {
            try
            {
                m_queue.Add(run);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Hands a message to a handler; the message is disposed if there is no handler or it throws.
        /// </summary>
        internal static void Hand(EventHandler<MessageEventArgs> handler, object sender, Message msg)
        {
            try
            {
                if (handler == null)
                {
                    msg.Dispose();
                    return;
                }
                handler(sender, new MessageEventArgs(msg));
            }
            catch (Exception)
            {
                msg.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (m_disposed)
                return;
            m_disposed = true;
            List<Session> sessions;
            lock (m_sessions)
            {
                sessions = new List<Session>(m_sessions);
            }
            foreach (Session session in sessions)
                session.Dispose();
            m_queue.CompleteAdding();
        }

        private void Loop()
        {
            foreach (Action run in m_queue.GetConsumingEnumerable())
            {
                if (m_disposed)
                    continue;
                try
                {
                    run();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in a handler on the dispatch thread: {0}", e);
                }
            }
        }
    }
}
