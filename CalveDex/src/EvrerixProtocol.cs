using System;

namespace CalveDex
{
    /// <summary>
    /// Message IDs; the type byte of the packets is the EvrerixConst message code (a reply carries
    /// the response code). NONE, USER_LOGIN, USER_LOGOUT and SERVICE_STOP stay inside the service.
    /// </summary>
    public enum MessageID
    {
        NONE = 0,
        ACTIVITY_NOTIFICATION_NEW = EvrerixConst.m_cbNotifyEx,
        ARS_QUERY = EvrerixConst.m_cbARSQueryRequest,
        ARS_QUERY_ACK = EvrerixConst.m_cbARSQueryResponse,
        UPDATE_RADIO_ACTIVITY = EvrerixConst.m_cbActivityUpdate,
        QUERY_RADIO_ACTIVITY_REQUEST = EvrerixConst.m_cbActivityQueryReq,
        QUERY_RADIO_ACTIVITY_RESPONSE = EvrerixConst.m_cbActivityQueryRes,
        DEVICE_UPDATE = EvrerixConst.m_cbDevUpdateResp,
        DEVICE_DELETE = EvrerixConst.m_cbDevDeleteResp,
        USER_LOGOUT_WATCHER = EvrerixConst.m_cbUserLogoutResp,
        DDMS_VERSION_QUERY = EvrerixConst.m_cbDDMSVersionQuery,
        AUTHENTICATION_RESPONSE = EvrerixConst.m_cbAuthenticationResponse,
        USER_LOGIN = 0x100,
        USER_LOGOUT,
        SERVICE_STOP
    }

    // TLV tags of the watcher requests and replies
    internal enum TLVTag : byte
    {
        FENTEVEX_TAG_ARS_DEVICE_IP = EvrerixConst.m_cbIpTag,
        FENTEVEX_TAG_TIMEOUT = EvrerixConst.m_cbARSQueryTimeout,
        FENTEVEX_TAG_ARS_QUERY_RESULT_CODE = EvrerixConst.m_cbARSQueryResult,
        FENTEVEX_TAG_DEVICE_UPDATE_RESP = EvrerixConst.m_cbDevUpdateResult,
        FENTEVEX_TAG_DEVICE_DELETE_RESP = EvrerixConst.m_cbDevDeleteResult,
        FENTEVEX_TAG_USER_LOGOUT_WATCHER_RESP = EvrerixConst.m_cbUserLogoutResult
    }

    // TLV tags of the radio activity messages
    internal enum MOTTLVType : byte
    {
        EXPIRES_DURATION = EvrerixConst.m_cbExpiresTag,
        SERVICE_STATUS = EvrerixConst.m_cbStateTag,
        EVENT_PACKAGE_DEVICE_ID = EvrerixConst.m_cbIdTag,
        DEVICE_IP = EvrerixConst.m_cbIpTag,
        EVENT = EvrerixConst.m_cbPresenceTag,
        RADIO_ACTIVITY_INACTIVE_INTERVAL = EvrerixConst.m_cbInactiveDuration,
        RADIO_ACTIVITY_STATE = EvrerixConst.m_cbActiveStateTag
    }

    // TLV tags of the version reply
    internal static class FentevexTLVTags
    {
        public const byte TAG_DDMS_PN_VER = EvrerixConst.m_cbBinaryVersionTag;
        public const byte TAG_DDMS_API_VER = EvrerixConst.m_cbProtocolVersionTag;
    }

    internal enum ActivityStatus : byte
    {
        NotExist = EvrerixConst.m_cbActivityUnknown,
        Active = EvrerixConst.m_cbActivityActive,
        Inactive = EvrerixConst.m_cbActivityInActive
    }

    // Watcher subscription state sent with an activity notification
    internal enum SubscriptionState : byte
    {
        Active = EvrerixConst.m_cbAccepted,
        Terminated = EvrerixConst.m_cbTerminated
    }

    internal static class EvrerixPkt
    {
        public const int INT16_SIZE = sizeof(Int16);
    }

    /// <summary>
    /// A watcher connection (TCP or SubscribeV2) that notifications are sent on.
    /// </summary>
    internal interface IEvrerixConnection
    {
        bool IsOperational();
        void CloseConnection(bool bNoDelay);
        bool SendData(byte[] aData, int nDataLen);
    }
}

namespace PresenceNotifier
{
    // Trace levels of EvrerixLog.LogEvent
    internal static class PNLogLevel
    {
        public const int MEDIUM = CalveDex.EvrerixOpt.m_nTraceFlow;
    }
}
