using System;
using System.Globalization;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Config
{
    /// <summary>
    /// Connection and behaviour settings shared by every client of a collection. For the session
    /// settings, -1 (0 for the buffer sizes) and "" mean "not set": the session keeps its own
    /// default. SslValidateCertificate, SslValidateCertificateDate and
    /// SslValidateCertificateHostname default to true and are passed on only when false.
    /// </summary>
    public class ClientProperties : ICloneable
    {
        private string m_host;
        private string m_username;
        private string m_password;
        private string m_vpn;
        private string m_description;
        private string m_clientNamePrefix;
        private string m_authenticationScheme;
        private string m_oauthAccessToken;
        private string m_oauthIdToken;
        private string m_oauthIssuerId;
        private string m_adAckEventMode;
        private string m_reconnectFailAction;
        private string m_cacheName;
        private string m_sslProtocol;
        private string m_sslExcludedProtocols;
        private string m_sslCipherSuites;
        private string m_sslTrustStoreDir;
        private string m_sslTrustedCommonNameList;
        private string m_sslClientCertificateFile;
        private string m_sslClientPrivateKeyFile;
        private string m_sslClientPrivateKeyFilePassword;
        private string m_sslConnectionDowngradeTo;
        private int m_numClients;
        private int m_numPubsPerClient;
        private int m_adPublishAckTimerInMsecs;
        private int m_adPublishWindowSize;
        private int m_adSubscirbeAckTimeout;
        private int m_adSubscribeWindowSize;
        private int m_adSubscribeWindowThreshold;
        private int m_blockingWriteTimeoutInMsecs;
        private int m_keepAliveIntervalInMsecs;
        private int m_sessionBufferSizeInBytes;
        private int m_socketReceiveBufferSizeInBytes;
        private int m_socketSendBufferSizeInBytes;
        private int m_compressionLevel;
        private int m_dtoLocalPriority;
        private int m_dtoNetworkPriority;
        private int m_reconnectRetries;
        private int m_reeconnectWaitTimeInMsecs;
        private int m_cacheMaxAge;
        private int m_cacheMaxMsgsPerTopic;
        private int m_cacheTimeoutInMsecs;
        private int m_maxResends;
        private int m_slowSubDelayInMsec;
        private bool m_wantContextPerClient;
        private bool m_tcpNoDelay;
        private bool m_sslLoadStoreObject;
        private bool m_sslValidateCertificate;
        private bool m_sslValidateCertificateDate;
        private bool m_sslValidateCertificateHostname;
        private bool m_ignoreExistsErrors;
        private bool m_stopOnError;
        private bool m_smoothPubCalcLat;
        private bool m_wantChangeClientName;
        private bool m_wantDIStats;
        private bool m_wantDispatchSession;
        private bool m_wantMsgDump;
        private bool m_wantNoLocal;
        private bool m_wantNonBlockingConnect;
        private bool m_wantPropsClone;
        private bool m_wantReapplySubscriptions;
        private bool m_wantReplicationReconnect;
        private bool m_wantUserPropToolData;
        private string[] m_extraPropsList;

        public ClientProperties()
        {
            m_host = "";
            m_username = "";
            m_password = "";
            m_vpn = "";
            m_description = "";
            m_clientNamePrefix = "";
            m_authenticationScheme = "";
            m_oauthAccessToken = "";
            m_oauthIdToken = "";
            m_oauthIssuerId = "";
            m_adAckEventMode = "";
            m_reconnectFailAction = "";
            m_cacheName = "";
            m_sslProtocol = "";
            m_sslExcludedProtocols = "";
            m_sslCipherSuites = "";
            m_sslTrustStoreDir = "";
            m_sslTrustedCommonNameList = "";
            m_sslClientCertificateFile = "";
            m_sslClientPrivateKeyFile = "";
            m_sslClientPrivateKeyFilePassword = "";
            m_sslConnectionDowngradeTo = "";
            m_numClients = 1;
            m_numPubsPerClient = 1;
            m_adPublishAckTimerInMsecs = -1;
            m_adPublishWindowSize = -1;
            m_adSubscirbeAckTimeout = -1;
            m_adSubscribeWindowSize = -1;
            m_adSubscribeWindowThreshold = -1;
            m_blockingWriteTimeoutInMsecs = -1;
            m_keepAliveIntervalInMsecs = -1;
            m_sessionBufferSizeInBytes = 0;
            m_socketReceiveBufferSizeInBytes = 0;
            m_socketSendBufferSizeInBytes = 0;
            m_compressionLevel = -1;
            m_dtoLocalPriority = -1;
            m_dtoNetworkPriority = -1;
            m_reconnectRetries = -1;
            m_reeconnectWaitTimeInMsecs = -1;
            m_cacheMaxAge = -1;
            m_cacheMaxMsgsPerTopic = -1;
            m_cacheTimeoutInMsecs = -1;
            m_maxResends = 0;
            m_slowSubDelayInMsec = 0;
            m_wantContextPerClient = false;
            m_tcpNoDelay = false;
            m_sslLoadStoreObject = false;
            m_sslValidateCertificate = true;
            m_sslValidateCertificateDate = true;
            m_sslValidateCertificateHostname = true;
            m_ignoreExistsErrors = false;
            m_stopOnError = false;
            m_smoothPubCalcLat = false;
            m_wantChangeClientName = false;
            m_wantDIStats = false;
            m_wantDispatchSession = false;
            m_wantMsgDump = false;
            m_wantNoLocal = false;
            m_wantNonBlockingConnect = false;
            m_wantPropsClone = false;
            m_wantReapplySubscriptions = false;
            m_wantReplicationReconnect = false;
            m_wantUserPropToolData = false;
            m_extraPropsList = new string[0];
        }

        public string Host { get { return m_host; } set { m_host = value; } }
        public string Username { get { return m_username; } set { m_username = value; } }
        public string Password { get { return m_password; } set { m_password = value; } }
        public string Vpn { get { return m_vpn; } set { m_vpn = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }
        /// <summary>
        /// When set, client names are this prefix followed by the client id.
        /// </summary>
        public string ClientNamePrefix { get { return m_clientNamePrefix; } set { m_clientNamePrefix = value; } }
        public string AuthenticationScheme { get { return m_authenticationScheme; } set { m_authenticationScheme = value; } }
        public string OauthAccessToken { get { return m_oauthAccessToken; } set { m_oauthAccessToken = value; } }
        public string OauthIdToken { get { return m_oauthIdToken; } set { m_oauthIdToken = value; } }
        public string OauthIssuerId { get { return m_oauthIssuerId; } set { m_oauthIssuerId = value; } }
        public string ADAckEventMode { get { return m_adAckEventMode; } set { m_adAckEventMode = value; } }
        public string ReconnectFailAction { get { return m_reconnectFailAction; } set { m_reconnectFailAction = value; } }
        public string CacheName { get { return m_cacheName; } set { m_cacheName = value; } }
        public string SslProtocol { get { return m_sslProtocol; } set { m_sslProtocol = value; } }
        public string SslExcludedProtocols { get { return m_sslExcludedProtocols; } set { m_sslExcludedProtocols = value; } }
        public string SslCipherSuites { get { return m_sslCipherSuites; } set { m_sslCipherSuites = value; } }
        public string SslTrustStoreDir { get { return m_sslTrustStoreDir; } set { m_sslTrustStoreDir = value; } }
        public string SslTrustedCommonNameList { get { return m_sslTrustedCommonNameList; } set { m_sslTrustedCommonNameList = value; } }
        public string SslClientCertificateFile { get { return m_sslClientCertificateFile; } set { m_sslClientCertificateFile = value; } }
        public string SslClientPrivateKeyFile { get { return m_sslClientPrivateKeyFile; } set { m_sslClientPrivateKeyFile = value; } }
        public string SslClientPrivateKeyFilePassword { get { return m_sslClientPrivateKeyFilePassword; } set { m_sslClientPrivateKeyFilePassword = value; } }
        public string SslConnectionDowngradeTo { get { return m_sslConnectionDowngradeTo; } set { m_sslConnectionDowngradeTo = value; } }
        /// <summary>
        /// Number of clients the collection creates.
        /// </summary>
        public int NumClients { get { return m_numClients; } set { m_numClients = value; } }
        /// <summary>
        /// Number of publisher threads per client.
        /// </summary>
        public int NumPubsPerClient { get { return m_numPubsPerClient; } set { m_numPubsPerClient = value; } }
        public int ADPublishAckTimerInMsecs { get { return m_adPublishAckTimerInMsecs; } set { m_adPublishAckTimerInMsecs = value; } }
        public int ADPublishWindowSize { get { return m_adPublishWindowSize; } set { m_adPublishWindowSize = value; } }
        /// <summary>
        /// Ack timer of flows, in milliseconds; -1 keeps the flow default.
        /// </summary>
        public int ADSubscirbeAckTimeout { get { return m_adSubscirbeAckTimeout; } set { m_adSubscirbeAckTimeout = value; } }
        public int ADSubscribeWindowSize { get { return m_adSubscribeWindowSize; } set { m_adSubscribeWindowSize = value; } }
        public int ADSubscribeWindowThreshold { get { return m_adSubscribeWindowThreshold; } set { m_adSubscribeWindowThreshold = value; } }
        /// <summary>
        /// Used when 0 or more; -1 keeps the session default.
        /// </summary>
        public int BlockingWriteTimeoutInMsecs { get { return m_blockingWriteTimeoutInMsecs; } set { m_blockingWriteTimeoutInMsecs = value; } }
        /// <summary>
        /// Used when 0 or more; -1 keeps the session default.
        /// </summary>
        public int KeepAliveIntervalInMsecs { get { return m_keepAliveIntervalInMsecs; } set { m_keepAliveIntervalInMsecs = value; } }
        /// <summary>
        /// Used when above 0.
        /// </summary>
        public int SessionBufferSizeInBytes { get { return m_sessionBufferSizeInBytes; } set { m_sessionBufferSizeInBytes = value; } }
        /// <summary>
        /// Used when above 0.
        /// </summary>
        public int SocketReceiveBufferSizeInBytes { get { return m_socketReceiveBufferSizeInBytes; } set { m_socketReceiveBufferSizeInBytes = value; } }
        /// <summary>
        /// Used when above 0.
        /// </summary>
        public int SocketSendBufferSizeInBytes { get { return m_socketSendBufferSizeInBytes; } set { m_socketSendBufferSizeInBytes = value; } }
        public int CompressionLevel { get { return m_compressionLevel; } set { m_compressionLevel = value; } }
        public int DtoLocalPriority { get { return m_dtoLocalPriority; } set { m_dtoLocalPriority = value; } }
        public int DtoNetworkPriority { get { return m_dtoNetworkPriority; } set { m_dtoNetworkPriority = value; } }
        public int ReconnectRetries { get { return m_reconnectRetries; } set { m_reconnectRetries = value; } }
        /// <summary>
        /// Wait between reconnect attempts; -1 keeps the session default.
        /// </summary>
        public int ReeconnectWaitTimeInMsecs { get { return m_reeconnectWaitTimeInMsecs; } set { m_reeconnectWaitTimeInMsecs = value; } }
        public int CacheMaxAge { get { return m_cacheMaxAge; } set { m_cacheMaxAge = value; } }
        public int CacheMaxMsgsPerTopic { get { return m_cacheMaxMsgsPerTopic; } set { m_cacheMaxMsgsPerTopic = value; } }
        public int CacheTimeoutInMsecs { get { return m_cacheTimeoutInMsecs; } set { m_cacheTimeoutInMsecs = value; } }
        /// <summary>
        /// Send attempts per message; 0 or less means the publisher's default of 3.
        /// </summary>
        public int MaxResends { get { return m_maxResends; } set { m_maxResends = value; } }
        /// <summary>
        /// Above 0, the receive path is slowed by this many milliseconds per message.
        /// </summary>
        public int SlowSubDelayInMsec { get { return m_slowSubDelayInMsec; } set { m_slowSubDelayInMsec = value; } }
        public bool WantContextPerClient { get { return m_wantContextPerClient; } set { m_wantContextPerClient = value; } }
        public bool TcpNoDelay { get { return m_tcpNoDelay; } set { m_tcpNoDelay = value; } }
        public bool SslLoadStoreObject { get { return m_sslLoadStoreObject; } set { m_sslLoadStoreObject = value; } }
        /// <summary>
        /// True by default; only false is passed on to the session.
        /// </summary>
        public bool SslValidateCertificate { get { return m_sslValidateCertificate; } set { m_sslValidateCertificate = value; } }
        /// <summary>
        /// True by default; only false is passed on to the session.
        /// </summary>
        public bool SslValidateCertificateDate { get { return m_sslValidateCertificateDate; } set { m_sslValidateCertificateDate = value; } }
        /// <summary>
        /// True by default; only false is passed on to the session.
        /// </summary>
        public bool SslValidateCertificateHostname { get { return m_sslValidateCertificateHostname; } set { m_sslValidateCertificateHostname = value; } }
        public bool IgnoreExistsErrors { get { return m_ignoreExistsErrors; } set { m_ignoreExistsErrors = value; } }
        public bool StopOnError { get { return m_stopOnError; } set { m_stopOnError = value; } }
        public bool SmoothPubCalcLat { get { return m_smoothPubCalcLat; } set { m_smoothPubCalcLat = value; } }
        public bool WantChangeClientName { get { return m_wantChangeClientName; } set { m_wantChangeClientName = value; } }
        public bool WantDIStats { get { return m_wantDIStats; } set { m_wantDIStats = value; } }
        public bool WantDispatchSession { get { return m_wantDispatchSession; } set { m_wantDispatchSession = value; } }
        public bool WantMsgDump { get { return m_wantMsgDump; } set { m_wantMsgDump = value; } }
        public bool WantNoLocal { get { return m_wantNoLocal; } set { m_wantNoLocal = value; } }
        public bool WantNonBlockingConnect { get { return m_wantNonBlockingConnect; } set { m_wantNonBlockingConnect = value; } }
        /// <summary>
        /// Pass clones of the API property objects instead of the originals.
        /// </summary>
        public bool WantPropsClone { get { return m_wantPropsClone; } set { m_wantPropsClone = value; } }
        public bool WantReapplySubscriptions { get { return m_wantReapplySubscriptions; } set { m_wantReapplySubscriptions = value; } }
        public bool WantReplicationReconnect { get { return m_wantReplicationReconnect; } set { m_wantReplicationReconnect = value; } }
        /// <summary>
        /// Carry tool data in a user property map instead of at the front of the binary attachment.
        /// </summary>
        public bool WantUserPropToolData { get { return m_wantUserPropToolData; } set { m_wantUserPropToolData = value; } }
        /// <summary>
        /// Extra session properties as key/value pairs in one array: {key1, value1, key2, value2,
        /// ...}. It also carries tool options such as CliOptions.BRARARIA_SDKPERF_MTR_CATCHUP_NS.
        /// </summary>
        public string[] ExtraPropsList { get { return m_extraPropsList; } set { m_extraPropsList = value; } }

        /// <summary>
        /// The client name for a client id: ClientNamePrefix followed by the id, e.g. prefix
        /// "perf_" and id 3 give "perf_3".
        /// </summary>
        public string GenerateClientName(int id)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}{1}", m_clientNamePrefix, id);
        }

        /// <summary>
        /// How a client is identified in logs and stats: its client name when ClientNamePrefix is
        /// set, otherwise the id as text.
        /// </summary>
        public string GenerateClientIdStr(int id)
        {
            if (!String.IsNullOrEmpty(m_clientNamePrefix))
            {
                return GenerateClientName(id);
            }
            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The user name a client logs in with: Username when set, otherwise the client's id
        /// string from GenerateClientIdStr.
        /// </summary>
        public string GenerateClientUsername(int id)
        {
            if (!String.IsNullOrEmpty(m_username))
            {
                return m_username;
            }
            return GenerateClientIdStr(id);
        }

        /// <summary>
        /// A copy with its own ExtraPropsList array.
        /// </summary>
        public object Clone()
        {
            ClientProperties copy = (ClientProperties)this.MemberwiseClone();
            if (m_extraPropsList != null)
            {
                copy.m_extraPropsList = (string[])m_extraPropsList.Clone();
            }
            return copy;
        }
    }
}
