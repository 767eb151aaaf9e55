// Stand-in for the messaging API and its in-process message router: not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace BrireRen.Talvovio.Messaging
{
    /// <summary>
    /// Connect options of a session. Host selects the in-process router; ClientName, NoLocal and
    /// IgnoreDuplicateSubscriptionError and ConnectBlocking have effect; the security, buffer, timer
    /// and reconnect settings are kept and otherwise unused.
    /// </summary>
    public class SessionProperties : ICloneable
    {
        /// <summary>
        /// Properties that can be read or changed on a session.
        /// </summary>
        public enum PROPERTY
        {
            CLIENT_NAME,
            OAUTH2_ACCESSTOKEN,
            OIDC_ID_TOKEN
        }

        public enum AckMode
        {
            PER_MESSAGE,
            WINDOWED
        }

        public enum GuaranteedDeliveryReconnectFailAction
        {
            AUTO_RETRY,
            DISCONNECT
        }

        private Dictionary<string, string> m_unknown = new Dictionary<string, string>();

        public string Host { get; set; } = "";
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ClientName { get; set; }
        public string VPNName { get; set; }
        public string ClientDescription { get; set; }
        public bool TcpNoDelay { get; set; } = true;
        public bool IgnoreDuplicateSubscriptionError { get; set; }
        public bool ConnectBlocking { get; set; } = true;
        public bool SubscribeBlocking { get; set; } = true;
        public int BlockingWriteTimeoutInMsecs { get; set; }
        public int KeepAliveIntervalInMsecs { get; set; }
        public int SdkBufferSize { get; set; }
        public int SocketReceiveBufferSizeInBytes { get; set; }
        public int SocketSendBufferSizeInBytes { get; set; }
        public int ADPublishWindowSize { get; set; }
        public int ADPublishAckTimerInMsecs { get; set; }
        public int SubscriberLocalPriority { get; set; }
        public int SubscriberNetworkPriority { get; set; }
        public int CompressionLevel { get; set; }
        public int ReconnectRetries { get; set; }
        public int ReconnectRetriesWaitInMsecs { get; set; }
        public GuaranteedDeliveryReconnectFailAction GdReconnectFailAction { get; set; }
        public AckMode AckEventMode { get; set; }
        public string SSLProtocol { get; set; }
        public string SSLExcludedProtocols { get; set; }
        public bool SSLValidateCertificate { get; set; } = true;
        public bool SSLValidateCertificateDate { get; set; } = true;
        public bool SSLValidateCertificateHost { get; set; } = true;
        public string SSLCipherSuites { get; set; }
        /// <summary>
        /// Kept as an object; not carried by ToDictionary.
        /// </summary>
        public X509Certificate2Collection SSLTrustStore { get; set; }
        public string SSLTrustStoreDir { get; set; }
        public string SSLTrustedCommonNameList { get; set; }
        public string SSLClientCertificateFile { get; set; }
        public string SSLClientPrivateKeyFile { get; set; }
        public string SSLClientPrivateKeyFilePassword { get; set; }
        public string SSLConnectionDowngradeTo { get; set; }
        public AuthenticationSchemes AuthenticationScheme { get; set; }
        public string OAuth2AccessToken { get; set; }
        public string OAuth2IssuerIdentifier { get; set; }
        public string OidcIdToken { get; set; }
        public bool ReapplySubscriptions { get; set; }
        public bool TopicDispatch { get; set; }
        public bool NoLocal { get; set; }

        public object Clone()
        {
            SessionProperties copy = (SessionProperties)MemberwiseClone();
            copy.m_unknown = new Dictionary<string, string>(m_unknown);
            return copy;
        }

        /// <summary>
        /// Every text-valued property that is set, by property name, plus the keys kept aside.
        /// </summary>
        public IDictionary<string, string> ToDictionary()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(m_unknown);
            foreach (PropertyInfo p in TextProperties())
            {
                object value = p.GetValue(this);
                if (value != null)
                    map[p.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return map;
        }

        /// <summary>
        /// Builds properties from ToDictionary's form. A key that names no property is kept aside
        /// (and given back by ToDictionary); a value that does not fit its property throws.
        /// </summary>
        public static SessionProperties FromDictionary(IDictionary<string, string> map)
        {
            SessionProperties props = new SessionProperties();
            foreach (KeyValuePair<string, string> pair in map)
            {
                PropertyInfo p = Array.Find(TextProperties(), x => x.Name == pair.Key);
                if (p == null)
                    props.m_unknown[pair.Key] = pair.Value;
                else if (p.PropertyType.IsEnum)
                    p.SetValue(props, Enum.Parse(p.PropertyType, pair.Value, true));
                else
                    p.SetValue(props, Convert.ChangeType(pair.Value, p.PropertyType, CultureInfo.InvariantCulture));
            }
            return props;
        }

        private static PropertyInfo[] TextProperties()
        {
            return Array.FindAll(typeof(SessionProperties).GetProperties(BindingFlags.Public | BindingFlags.Instance),
                p => p.PropertyType != typeof(X509Certificate2Collection));
        }
    }
}
