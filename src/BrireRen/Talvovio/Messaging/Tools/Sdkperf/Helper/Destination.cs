using System;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Helper
{
    /// <summary>
    /// Converts between destinations and the names they are given on the command line, in
    /// publish properties and as map keys. The encoded name of a destination is its name, and a
    /// name leads back to the destination of that name; for a temporary queue this is the name the
    /// router generated, so the name finds that same temporary queue again.
    /// </summary>
    public static class Destination
    {
        /// <summary>
        /// The topic of the given name.
        /// </summary>
        public static ITopic TopicFromEncodedName(string name)
        {
            return ContextFactory.Instance.CreateTopic(name);
        }

        /// <summary>
        /// The queue of the given name, durable or temporary.
        /// </summary>
        public static IQueue QueueFromEncodedName(string name)
        {
            return ContextFactory.Instance.CreateQueue(name);
        }

        /// <summary>
        /// The name under which the destination is known, the inverse of TopicFromEncodedName and
        /// QueueFromEncodedName.
        /// </summary>
        public static string GetEncodedName(IDestination destination)
        {
            return destination.Name;
        }
    }
}
