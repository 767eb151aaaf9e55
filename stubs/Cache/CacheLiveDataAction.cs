// Stand-in for the messaging API and its in-process message router: not the real product.
using System;

namespace BrireRen.Talvovio.Messaging.Cache
{
    public enum CacheLiveDataAction
    {
        FLOW_THRU,
        FULFILL,
        QUEUE
    }
}
