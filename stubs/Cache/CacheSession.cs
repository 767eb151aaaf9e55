// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Threading;

namespace BrireRen.Talvovio.Messaging.Cache
{
    public enum MessageCacheStatus
    {
        LIVE,
        CACHED,
        SUSPECT
    }

    public enum CacheRequestEvent
    {
        RESPONSE
    }

    /// <summary>
    /// Options of a cache session. MaxMessagesPerTopic 0 means all, MaxMessageAgeInSecs 0 any age;
    /// CacheName and CacheRequestTimeoutInMsecs are kept (requests complete at once).
    /// </summary>
    public class CacheSessionProperties : ICloneable
    {
        public string CacheName { get; set; }
        public int MaxMessagesPerTopic { get; set; }
        public int MaxMessageAgeInSecs { get; set; }
        public int CacheRequestTimeoutInMsecs { get; set; } = 10000;

        public object Clone() { return MemberwiseClone(); }
    }

    /// <summary>
    /// The answer to a cache request sent with a handler.
    /// </summary>
    public class CacheRequestEventArgs : EventArgs
    {
        public CacheRequestEventArgs(CacheRequestEvent requestEvent, long requestId, ReturnCode returnCode, SDKErrorSubcode subCode)
        {
            RequestEvent = requestEvent;
            RequestId = requestId;
            ReturnCode = returnCode;
            SubCode = subCode;
        }
        public CacheRequestEvent RequestEvent { get; private set; }
        public long RequestId { get; private set; }
        public ReturnCode ReturnCode { get; private set; }
        public SDKErrorSubcode SubCode { get; private set; }
    }

    /// <summary>
    /// Requests for the messages the router keeps per topic.
    /// </summary>
    public interface ICacheSession : IDisposable
    {
        ISession GetSession();
        /// <summary>
        /// Delivers the cached messages to the session's message handler and returns
        /// TALVOVIO_OK, or TALVOVIO_INCOMPLETE with last error CACHE_NO_DATA when there were none.
        /// With subscribe, the session also subscribes to the topic.
        /// </summary>
        ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction);
        ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction, long minSeq, long maxSeq);
        /// <summary>
        /// Returns TALVOVIO_IN_PROGRESS at once; the messages and then a RESPONSE event reach the
        /// handlers on the dispatch thread.
        /// </summary>
        ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction,
            EventHandler<CacheRequestEventArgs> handler);
        ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction,
            EventHandler<CacheRequestEventArgs> handler, long minSeq, long maxSeq);
        /// <summary>
        /// Ends every request still open with TALVOVIO_INCOMPLETE and CACHE_CANCELLED.
        /// </summary>
        ReturnCode CancelCacheRequests();
    }

    /// <summary>
    /// Requests complete at once from the router's topic cache; messages and answers of requests
    /// with a handler go through the session's dispatch thread.
    /// </summary>
    internal sealed class CacheSession : ICacheSession
    {
        private Session m_session;
        private CacheSessionProperties m_props;
        private List<Request> m_open = new List<Request>();

        /// <summary>
        /// A request with a handler; State goes from 0 (open) to 1 (answered) or 2 (cancelled).
        /// </summary>
        private class Request
        {
            internal long Id;
            internal EventHandler<CacheRequestEventArgs> Handler;
            internal int State;
        }

        internal CacheSession(Session session, CacheSessionProperties props)
        {
            m_session = session;
            m_props = props;
        }

        public ISession GetSession() { return m_session; }

        public ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction)
        {
            return Send(requestId, topic, subscribe, null, -1, -1);
        }

        public ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction, long minSeq, long maxSeq)
        {
            return Send(requestId, topic, subscribe, null, minSeq, maxSeq);
        }

        public ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction,
            EventHandler<CacheRequestEventArgs> handler)
        {
            return Send(requestId, topic, subscribe, handler, -1, -1);
        }

        public ReturnCode SendCacheRequest(long requestId, ITopic topic, bool subscribe, CacheLiveDataAction liveDataAction,
            EventHandler<CacheRequestEventArgs> handler, long minSeq, long maxSeq)
        {
            return Send(requestId, topic, subscribe, handler, minSeq, maxSeq);
        }

        private ReturnCode Send(long requestId, ITopic topic, bool subscribe, EventHandler<CacheRequestEventArgs> handler, long minSeq, long maxSeq)
        {
            m_session.CheckConnected();
            if (subscribe)
                m_session.UpdateSubscription(null, topic, null, true, false);
            Request request = handler == null ? null : new Request { Id = requestId, Handler = handler };
            Func<bool> wanted = request == null ? null : (Func<bool>)(() => request.State != 2);
            int count;
            lock (m_session.Router.Lock)
            {
                List<Message> found = m_session.Router.CacheLookup(topic.Name, m_props.MaxMessagesPerTopic, m_props.MaxMessageAgeInSecs, minSeq, maxSeq);
                foreach (Message snap in found)
                    m_session.Deliver(snap, null, null, MessageCacheStatus.CACHED, wanted);
                count = found.Count;
            }
            ReturnCode rc = count > 0 ? ReturnCode.TALVOVIO_OK : ReturnCode.TALVOVIO_INCOMPLETE;
            SDKErrorSubcode subCode = count > 0 ? SDKErrorSubcode.OK : SDKErrorSubcode.CACHE_NO_DATA;
            if (request == null)
            {
                if (count == 0)
                    Errors.SetLast(Errors.Info(subCode, 0, "No cached data for topic '{0}'", topic.Name));
                return rc;
            }
            lock (m_open)
            {
                m_open.Add(request);
            }
            m_session.Context.Post(() => Complete(request, 1, rc, subCode));
            return ReturnCode.TALVOVIO_IN_PROGRESS;
        }

        public ReturnCode CancelCacheRequests()
        {
            Request[] open;
            lock (m_open)
            {
                open = m_open.ToArray();
            }
            foreach (Request request in open)
            {
                if (Interlocked.CompareExchange(ref request.State, 2, 0) == 0)
                    m_session.Context.Post(() => Complete(request, 2, ReturnCode.TALVOVIO_INCOMPLETE, SDKErrorSubcode.CACHE_CANCELLED));
            }
            return ReturnCode.TALVOVIO_OK;
        }

        /// <summary>
        /// Answers a request on the dispatch thread, once: as answered (state 1) unless it was
        /// cancelled first, or as cancelled (state 2).
        /// </summary>
        private void Complete(Request request, int state, ReturnCode rc, SDKErrorSubcode subCode)
        {
            if (state == 1 && Interlocked.CompareExchange(ref request.State, 1, 0) != 0)
                return;
            lock (m_open)
            {
                m_open.Remove(request);
            }
            if (rc != ReturnCode.TALVOVIO_OK)
                Errors.SetLast(Errors.Info(subCode, 0, "Cache request {0} incomplete: {1}", request.Id, subCode));
            request.Handler(this, new CacheRequestEventArgs(CacheRequestEvent.RESPONSE, request.Id, rc, subCode));
        }

        public void Dispose()
        {
            CancelCacheRequests();
            m_session.RemoveCacheSession(this);
        }
    }
}
