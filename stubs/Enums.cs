// Stand-in for the messaging API and its in-process message router: not the real product.
using System;

namespace BrireRen.Talvovio.Messaging
{
    public enum MessageDeliveryMode
    {
        Direct,
        NonPersistent,
        Persistent
    }

    public enum UserCos
    {
        COS_1,
        COS_2,
        COS_3
    }

    /// <summary>
    /// Outcome of an API call. Failures are thrown as OperationErrorException carrying one of these.
    /// </summary>
    public enum ReturnCode
    {
        TALVOVIO_OK = 0,
        TALVOVIO_IN_PROGRESS = 1,
        TALVOVIO_INCOMPLETE = 2,
        TALVOVIO_FAIL = -1
    }

    /// <summary>
    /// Detail of the last error: the names src/ tests for, and those the stand-in raises.
    /// </summary>
    public enum SDKErrorSubcode
    {
        OK = 0, PARAM_OUT_OF_RANGE, SESSION_NOT_ESTABLISHED,
        CLIENT_NAME_ALREADY_IN_USE, UNKNOWN_CLIENT_NAME, SUBSCRIPTION_ALREADY_PRESENT,
        INVALID_XPE, UNKNOWN_QUEUE_NAME, UNKNOWN_TOPIC_ENDPOINT_NAME,
        ENDPOINT_ALREADY_EXISTS, MESSAGE_TOO_LARGE, INVALID_SELECTOR,
        INVALID_REPLICATION_GROUP_MESSAGE_ID, TIMEOUT, CACHE_NO_DATA,
        SUSPECT_DATA, CACHE_TIMEOUT, CACHE_CANCELLED,
        REPLICATION_ERROR, REPLICATION_ERROR_UNKNOWN_FLOW_NAME
    }

    /// <summary>
    /// Router features, answered by ISession.IsCapable / GetCapability from the router's table.
    /// </summary>
    public enum CapabilityType
    {
        PubGuaranteedMessaging, GuaranteedMessaging, PassThrough, Browser,
        Command, XpePublish, XaTransaction, LocalTransaction,
        DynamicRootName, ReapplySubscriptions, Xml, Svmr,
        TemporaryEndpoint, BrowserReplay, OAuth2, ActiveFlowIndication,
        MultipleArchReplay, ElidingSupported, BufferSlice, BufferCircular,
        SubscriberLocalPriority, SubscriberNetworkPriority, MaxCompression, MinXmlCompressionSize,
        MaxReconnectTimeInSec, MaxReconnectRetries, MaxSubscriberWindowSize, CreateQueueUsingRR,
        CAPABILITY_PERSISTENCE, CAPABILITY_DURABILITY, CAPABILITY_TEMP_ENDPOINTS, CAPABILITY_JNDI,
        CAPABILITY_ZIPPY_XML, CAPABILITY_XPE_SUBSCRIPTIONS
    }

    /// <summary>
    /// Transmit counters kept by each session. Value 2 counts data messages sent.
    /// </summary>
    public enum Stats_Tx
    {
        TOTAL_DATA_BYTES = 0,
        DIRECT_MSGS = 1,
        TOTAL_DATA_MSGS = 2,
        GUARANTEED_MSGS = 3,
        REQUESTS_SENT = 4,
        ACKS_RECEIVED = 5,
        REJECTED_MSGS = 6
    }

    /// <summary>
    /// Receive counters kept by each session.
    /// </summary>
    public enum Stats_Rx
    {
        TOTAL_DATA_BYTES = 0,
        DIRECT_MSGS = 1,
        TOTAL_DATA_MSGS = 2,
        GUARANTEED_MSGS = 3,
        CACHED_MSGS = 4,
        REPLIES_RECEIVED = 5
    }

    public enum SessionEvent
    {
        UpNotice,
        DownError,
        ConnectFailedError,
        RejectedMessageError,
        MessageTooBig,
        Acknowledgement,
        Reconnecting,
        Reconnected,
        RepublishUnackedMessages
    }

    public enum FlowEvent
    {
        DownError,
        FlowActive,
        FlowInactive
    }

    public enum AuthenticationSchemes
    {
        BASIC,
        CLIENT_CERTIFICATE,
        KERBEROS,
        OAUTH2
    }

    public enum MessageLevelStatistic
    {
        ALLOC_MSGS,
        ALLOC_CONTAINERS
    }

    public enum QuantaLevelStatistic
    {
        ALLOC_DATA_BLOCKS
    }

    /// <summary>
    /// Flags for ISession.Subscribe / Unsubscribe.
    /// </summary>
    public static class SubscribeFlag
    {
        public const int WaitForConfirm = 0x02;
        public const int LocalDispatchOnly = 0x08;
    }

    /// <summary>
    /// Flags for ISession.Provision / Deprovision.
    /// </summary>
    public static class ProvisionFlag
    {
        public const int WaitForConfirm = 0x02;
        public const int IgnoreErrorIfEndpointAlreadyExists = 0x04;
        public const int IgnoreErrorIfEndpointDoesNotExist = 0x08;
    }
}
