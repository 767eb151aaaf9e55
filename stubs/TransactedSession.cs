// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Threading;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Options of a transacted session; the stand-in has none to set.
    /// </summary>
    public class TransactedSessionProperties
    {
    }

    /// <summary>
    /// A local transaction on a session: sends are held until Commit, and messages delivered to
    /// its flows stay on their endpoints until Commit; Rollback drops the sends and returns the
    /// messages to come again, redelivered.
    /// </summary>
    public interface ITransactedSession : IDisposable
    {
        string SessionName { get; }
        ReturnCode Send(IMessage message);
        IFlow CreateFlow(FlowProperties flowProps, IEndpoint endpoint, ISubscription subscription,
            EventHandler<MessageEventArgs> messageHandler, EventHandler<FlowEventArgs> flowHandler, EndpointProperties endpointProps = null);
        ReturnCode Commit();
        ReturnCode Rollback();
    }

    /// <summary>
    /// The transacted session implementation; its state is guarded by the router lock.
    /// </summary>
    internal sealed class TransactedSession : ITransactedSession
    {
        private static long s_names;
        private Session m_session;
        private string m_name;
        private List<Message> m_sends = new List<Message>();
        private List<Spooled> m_received = new List<Spooled>();
        private List<Flow> m_flows = new List<Flow>();
        private bool m_disposed;

        internal TransactedSession(Session session)
        {
            m_session = session;
            m_name = String.Format("#tx/{0}", Interlocked.Increment(ref s_names));
        }

        public string SessionName { get { return m_name; } }

        public ReturnCode Send(IMessage message)
        {
            Message snap = m_session.Snapshot(message);
            lock (m_session.Router.Lock)
            {
                CheckOpen();
                m_sends.Add(snap);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public IFlow CreateFlow(FlowProperties flowProps, IEndpoint endpoint, ISubscription subscription,
            EventHandler<MessageEventArgs> messageHandler, EventHandler<FlowEventArgs> flowHandler, EndpointProperties endpointProps = null)
        {
            CheckOpen();
            return Flow.Bind(m_session, this, flowProps, endpoint, subscription, messageHandler, flowHandler, endpointProps);
        }

        /// <summary>
        /// Publishes the held sends (all or none: a refused one rolls the whole transaction back
        /// and throws) and takes the received messages off their endpoints.
        /// </summary>
        public ReturnCode Commit()
        {
            Router router = m_session.Router;
            lock (router.Lock)
            {
                CheckOpen();
                List<List<RouterEndpoint>> targets = new List<List<RouterEndpoint>>();
                foreach (Message snap in m_sends)
                {
                    targets.Add(new List<RouterEndpoint>());
                    SDKErrorInfo error = router.Resolve(snap, targets[targets.Count - 1]);
                    if (error != null)
                    {
                        Rollback();
                        Errors.SetLast(error);
                        throw new OperationErrorException(ReturnCode.TALVOVIO_FAIL, error);
                    }
                }
                for (int i = 0; i < m_sends.Count; i++)
                {
                    router.Apply(m_session, m_sends[i], targets[i]);
                    m_session.CountTx(m_sends[i]);
                }
                m_sends.Clear();
                foreach (Spooled s in m_received)
                    s.Endpoint.Remove(s);
                m_received.Clear();
            }
            return ReturnCode.TALVOVIO_OK;
        }

        public ReturnCode Rollback()
        {
            lock (m_session.Router.Lock)
            {
                CheckOpen();
                m_sends.Clear();
                ReturnMessages(null);
            }
            return ReturnCode.TALVOVIO_OK;
        }

        /// <summary>
        /// Rolls back what is open and closes the transacted session's flows.
        /// </summary>
        public void Dispose()
        {
            if (m_session.Router == null)
                return;
            lock (m_session.Router.Lock)
            {
                if (m_disposed)
                    return;
                Rollback();
                m_disposed = true;
                foreach (Flow flow in m_flows.ToArray())
                    flow.Dispose();
            }
            m_session.RemoveTransactedSession(this);
        }

        internal void AddFlow(Flow flow)
        {
            m_flows.Add(flow);
        }

        /// <summary>
        /// A message handed to one of the flows: it stays on its endpoint until Commit.
        /// </summary>
        internal void Delivered(Spooled s)
        {
            m_received.Add(s);
        }

        /// <summary>
        /// Returns the uncommitted messages (of one flow, or all when flow is null) to their
        /// endpoints, marked redelivered, and offers them again. Later messages already handed
        /// to those flows but not yet taken are pulled back too, so that delivery starts again
        /// from the first returned message, in order.
        /// </summary>
        internal void ReturnMessages(Flow flow)
        {
            List<RouterEndpoint> endpoints = new List<RouterEndpoint>();
            foreach (Spooled s in m_received.ToArray())
            {
                if (flow != null && s.InFlight != flow)
                    continue;
                m_received.Remove(s);
                s.InFlight = null;
                s.Redelivered = true;
                if (!endpoints.Contains(s.Endpoint))
                    endpoints.Add(s.Endpoint);
            }
            foreach (RouterEndpoint e in endpoints)
            {
                foreach (Spooled s in e.Spool)
                {
                    if (s.InFlight != null && (flow == null ? m_flows.Contains(s.InFlight) : s.InFlight == flow))
                        s.InFlight = null;
                }
                e.Pump();
            }
        }

        private void CheckOpen()
        {
            if (m_disposed)
                throw Errors.Fail(SDKErrorSubcode.SESSION_NOT_ESTABLISHED, 0, "Transacted session {0} is closed", m_name);
        }
    }
}
