// Stand-in for the messaging API and its in-process message router: not the real product.
using System;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Details of an error: subcode, router response code (0 for errors found by the API itself)
    /// and text.
    /// </summary>
    public class SDKErrorInfo
    {
        private SDKErrorSubcode m_subCode;
        private int m_responseCode;
        private string m_errorStr;

        public SDKErrorInfo(SDKErrorSubcode subCode, int responseCode, string errorStr)
        {
            m_subCode = subCode;
            m_responseCode = responseCode;
            m_errorStr = errorStr;
        }

        public SDKErrorSubcode SubCode { get { return m_subCode; } }
        public int ResponseCode { get { return m_responseCode; } }
        public string ErrorStr { get { return m_errorStr; } }

        public override string ToString()
        {
            return String.Format("SubCode: {0}, ResponseCode: {1}, ErrorStr: {2}", m_subCode, m_responseCode, m_errorStr);
        }
    }

    /// <summary>
    /// Thrown by a failing API call.
    /// </summary>
    public class OperationErrorException : Exception
    {
        private ReturnCode m_returnCode;
        private SDKErrorInfo m_errorInfo;

        public OperationErrorException(ReturnCode returnCode, SDKErrorInfo errorInfo)
            : base(errorInfo.ErrorStr)
        {
            m_returnCode = returnCode;
            m_errorInfo = errorInfo;
        }

        public ReturnCode ReturnCode { get { return m_returnCode; } }
        public SDKErrorInfo ErrorInfo { get { return m_errorInfo; } }
    }

    /// <summary>
    /// The last error of each thread, and helpers that record and throw errors.
    /// </summary>
    internal static class Errors
    {
        [ThreadStatic]
        private static SDKErrorInfo s_lastError;

        private static readonly SDKErrorInfo s_ok = new SDKErrorInfo(SDKErrorSubcode.OK, 0, "OK");

        /// <summary>
        /// The last error raised on the calling thread, or an OK info when there was none.
        /// </summary>
        internal static SDKErrorInfo Last { get { return s_lastError ?? s_ok; } }

        internal static void SetLast(SDKErrorInfo info)
        {
            s_lastError = info;
        }

        /// <summary>
        /// Builds an error info without recording it (for errors handed on later as events).
        /// </summary>
        internal static SDKErrorInfo Info(SDKErrorSubcode subCode, int responseCode, string format, params object[] args)
        {
            return new SDKErrorInfo(subCode, responseCode, String.Format(format, args));
        }

        /// <summary>
        /// Records the error as this thread's last error and returns the exception to throw.
        /// </summary>
        internal static OperationErrorException Fail(SDKErrorSubcode subCode, int responseCode, string format, params object[] args)
        {
            SDKErrorInfo info = Info(subCode, responseCode, format, args);
            s_lastError = info;
            return new OperationErrorException(ReturnCode.TALVOVIO_FAIL, info);
        }
    }
}
