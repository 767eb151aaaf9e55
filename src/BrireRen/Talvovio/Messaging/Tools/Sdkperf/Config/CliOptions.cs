using System;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// Keys of tool options that are passed as key/value pairs in ClientProperties.ExtraPropsList
    /// instead of having a property of their own. Each key's value is its own name.
    /// </summary>
    public class CliOptions
    {
        /// <summary>
        /// Catch-up comfort threshold, in nanoseconds, of a publisher whose rate is the maximum
        /// (PublishProperties.MsgRateIsMax): how far behind schedule it may fall before its
        /// schedule is moved forward instead of bursting to catch up.
        /// </summary>
        public const string BRARARIA_SDKPERF_MTR_CATCHUP_NS = "BRARARIA_SDKPERF_MTR_CATCHUP_NS";
    }
}
