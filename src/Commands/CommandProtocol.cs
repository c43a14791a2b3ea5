namespace tray.Commands
{
    /// <summary>
    /// Gateway state values
    /// </summary>
    public enum GatewayState
    {
        /// <summary>
        /// The first and last members are range bounds rather than real states; a received value is
        /// valid only when it lies strictly between them, so 1 to 8.
        /// </summary>
        GATEWAY_MIN_STATE_BOUND = 0,
        GATEWAY_STANDBY = 1,
        GATEWAY_INACTIVE = 2,
        GATEWAY_ACTIVE = 3,
        GATEWAY_REPAIRING = 4,
        GATEWAY_IDLED = 5,
        GATEWAY_AWAITING_CONFIG = 6,
        GATEWAY_SUSPENDED = 7,
        GATEWAY_TERMINATED = 8,
        GATEWAY_MAX_STATE_BOUND = 9
    }

    /// <summary>
    /// IPC Protocol constants
    /// </summary>
    public static class IpcProtocol
    {
        /// <summary>
        /// The signature value is compared against incoming messages to detect malformed or
        /// unaligned data.
        /// </summary>
        public const uint SIGNATURE = 0x6F6E6974;
        /// <summary>
        /// Negative read results are status codes rather than byte counts, so callers must test for
        /// them before using a length.
        /// </summary>
        public const int NO_DATA_RECEIVED = -1;
        public const int IPC_SOCKET_CLOSED = -2;
    }

    /// <summary>
    /// Server message types
    /// </summary>
    public enum ServerMessage
    {
        /// <summary>
        /// Negative members report parse or transport failures and never name a real message type.
        /// </summary>
        INVALID_SERVER_MESSAGE = -2,
        SERVER_MESSAGE_FAILURE = -1,
        STATUS = 0,
        AUTHENTICATION_STATUS = 1,
        RESTART_STATUS = 2,
        EXECUTE_TRAY_COMMAND = 3,
        SEND_DIAGNOSTIC_DATA = 4,
        DISPLAY_MESSAGE = 5,
        REPORT_CONNECTION_INFORMATION = 6,
        TRAY_COMMAND_RESPONSE_ECHO = 7,
        REPORT_CURRENT_STATE = 8,
        EXPORT_COMPLETE = 9,
        OSQUERY_RESPONSE_COMMAND = 10,
        CONNECTED_NCXSG_IP = 11,
        STOP_PERSISTENCE = 12,
        MT_REVERSE_METADATA = 13
    }

    /// <summary>
    /// Message types sent by the service to the tray; each mirrors the ServerMessage of the same
    /// meaning.
    /// </summary>
    public enum MessageType
    {
        GATEWAY_STATE = (int)ServerMessage.STATUS,
        TRAY_COMMAND = (int)ServerMessage.EXECUTE_TRAY_COMMAND,
        DIAGNOSTIC_DATA = (int)ServerMessage.SEND_DIAGNOSTIC_DATA,
        DISPLAY_BALLOON_MESSAGE = (int)ServerMessage.DISPLAY_MESSAGE,
        CONNECT_CLIENT = (int)ServerMessage.REPORT_CONNECTION_INFORMATION,
        GET_OSQUERY_RESULTS = (int)ServerMessage.OSQUERY_RESPONSE_COMMAND,
        SET_CONNECTED_IP = (int)ServerMessage.CONNECTED_NCXSG_IP,
        SERVER_CLOSED_SOCKET = IpcProtocol.IPC_SOCKET_CLOSED
    }

    /// <summary>
    /// Message types sent by the tray to the service
    /// </summary>
    public enum ClientMessage
    {
        NCX_AUTH_CONFIG_IN_JSON,
        NCX_AUTH_CONFIG_DISCONNECTED,
        SET_DIAGNOSTIC_DATA,
        CONNECT_CLIENT,
        DISCONNECT_CLIENT,
        LOGOUT_USER,
        DELETE_LOGS,
        TRAY_COMMAND_RESPONSE,
        GET_STATUS
    }
}
