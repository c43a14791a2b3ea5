/*
 * Collects the fixed strings shared across the program: message and JSON key names, INI section
 * and key names, client configuration tags, file names and paths, command words, state codes,
 * logging field keys and user-facing text. Everything is a public const string on one static
 * class, so there is no state, no instance and no required call order. Because C# inlines const
 * values into each place that reads them, a changed value only takes effect in assemblies that are
 * rebuilt. Several texts appear under more than one name, and editing one of them leaves the
 * others unchanged.
 */
namespace tray.Commands
{
    // ReSharper disable InconsistentNaming for upper case json messages
    public static class CommonStrings
    {
        // keys and constant strings for the Tunnel Server master
        public const string TUNNEL_SERVER_SERVER_ID = "tunnelServerId";
        /// <summary>
        /// Key texts in this group mix snake_case (maintenance_mode) and camelCase
        /// (tunnelServerId). String equality in C# is ordinal and case-sensitive, so each key must
        /// be used exactly as written here, including its case.
        /// </summary>
        public const string TUNNEL_SERVER_MAINTENANCE_MODE = "maintenance_mode";
        public const string TUNNEL_SERVER_VERSION = "version";
        public const string TUNNEL_SERVER_GRAYLOG = "graylog";
        /// <summary>
        /// Holds the same text as TUNNEL_SERVER_GRAYLOG, so code reading either name reads the same
        /// key. Changing only one of the two makes them refer to different keys.
        /// </summary>
        public const string TUNNEL_SERVER_GREYLOG = "graylog";


        public const string TUNNEL_SERVER_MESSAGE_TYPE = "type";
        /// <summary>
        /// Same text as TUNNEL_SERVER_GATEWAYID further down. Both names produce the identical key,
        /// and editing one does not update the other.
        /// </summary>
        public const string TUNNEL_SERVER_MESSAGE_GATEWAY_ID = "gatewayId";
        public const string TUNNEL_SERVER_MESSAGE_GATEWAY_ID_LIST = "gatewayIdList";
        public const string TUNNEL_SERVER_MESSAGE_PORT = "tsPort";
        public const string TUNNEL_SERVER_MESSAGE_TS_STATUS = "tsStatus";
        /// <summary>
        /// tsStatus and status are separate keys. A lookup for one never finds the other, even
        /// though one text ends with the other's letters.
        /// </summary>
        public const string TUNNEL_SERVER_MESSAGE_STATUS = "status";

        /// <summary>
        /// The three health codes are all upper case. Because comparisons are case-sensitive, a
        /// received "healthy" would match none of them.
        /// </summary>
        public const string TUNNEL_SERVER_HEALTH_STATUS_HEALTHY = "HEALTHY";
        public const string TUNNEL_SERVER_HEALTH_STATUS_UNHEALTHY = "UNHEALTHY";
        public const string TUNNEL_SERVER_HEALTH_STATUS_ERROR = "ERROR";

        
        /// <summary>
        /// Written in CIDR form, with the prefix length after a slash. Code that needs the bare
        /// address has to split at the slash before parsing it as an IPv6 address.
        /// </summary>
        public const string TUNNEL_SERVER_BASE_NETWORK = "2001:470:813b::/48";
        /// <summary>
        /// These message names are separate from the field keys above and share no text with them,
        /// so a name cannot be mistaken for a key when both appear in the same message.
        /// </summary>
        public const string TUNNEL_SERVER_GATEWAY_CONFIG_MSG = "gatewayConfig";
        public const string TUNNEL_SERVER_KNOCK_KNOCK_MSG = "knockknock";
        public const string TUNNEL_SERVER_SHUTDOWN_MSG = "shutdown";
        public const string TUNNEL_SERVER_CONTROL_PLANE_MSG = "controlPlane";
        /// <summary>
        /// The payload key "message" is also the text of CONFIG_STORE_LAST_STATUS_MESSAGE. The two
        /// belong to different structures and happen to share a value.
        /// </summary>
        public const string TUNNEL_SERVER_CONTROL_PLANE_MSG_PAYLOAD = "message";
        public const string TUNNEL_SERVER_LOGGING_PARAMS = "logging_params";
        public const string TUNNEL_SERVER_HEALTHRESPONSE = "healthCheckResponse";
        public const string TUNNEL_SERVER_NETWORKID = "customerNetworkId";
        public const string TUNNEL_SERVER_GATEWAYID = "gatewayId";
        /// <summary>
        /// The active and provisioned list keys are separate fields, and the ACTIVE, PROVISIONED
        /// and INACTIVE status texts below are also separate values. A gateway id can appear under
        /// either list key, depending on the message.
        /// </summary>
        public const string TUNNEL_SERVER_ACTIVEGATEWAYS = "activeGatewayList";
        public const string TUNNEL_SERVER_PROVISIONEDGATEWAYS = "provisionedGatewayList";
        /// <summary>
        /// Same text as GRAYLOG2_KEY_TIMESTAMP and CONFIG_STORE_VERSION's neighbour keys do not
        /// clash with it. The text is shared only by value.
        /// </summary>
        public const string TUNNEL_SERVER_TIMESTAMP = "timestamp";
        public const string TUNNEL_SERVER_ENDPOINTINFO = "connectionEndpointInfo";
        public const string TUNNEL_SERVER_DAEMON_TYPE = "daemon_type";
        /// <summary>
        /// Same text as PTUNLISTENER_SECTION. A daemon_type value of ptunlistener and the INI
        /// section of that name are therefore spelled identically.
        /// </summary>
        public const string TUNNEL_SERVER_DAEMON_LISTENER = "ptunlistener";
        /// <summary>
        /// ACTIVE and INACTIVE here have the same text as TRAY_STATE_ACTIVE and
        /// TRAY_STATE_INACTIVE. They are independent constants, so changing one set does not change
        /// the other.
        /// </summary>
        public const string TUNNEL_SERVER_STATUS_ACTIVE = "ACTIVE";
        public const string TUNNEL_SERVER_STATUS_PROVISIONED = "PROVISIONED";
        public const string TUNNEL_SERVER_STATUS_INACTIVE = "INACTIVE";
        public const string TUNNEL_SERVER_PEER_IP_ADDR = "peerIpAddr";
        public const string TUNNEL_SERVER_PEER_PORT = "peerPort";
        /// <summary>
        /// These three logging keys use the logging prefix. Compare the UCC group: its URL and port
        /// keys share these texts, but its severity key is "severity" rather than
        /// "loggingSeverity".
        /// </summary>
        public const string TUNNEL_SERVER_LOGGINGURL = "loggingURL";
        public const string TUNNEL_SERVER_LOGGINGSEVERITY = "loggingSeverity";
        public const string TUNNEL_SERVER_LOGGINGPORT = "loggingPort";

        #region key strings for the tunnel_server_master section of the ini files
        /// <summary>
        /// As in the groups below, the section constant comes first and is followed by the key
        /// names read within that section. A key is only meaningful together with its section.
        /// </summary>
        public const string TUNNEL_SERVER_MASTER_SECTION = "tunnel_server_master";
        public const string TUNNEL_SERVER_MASTER_ID = "tunnel_server_master_id";
        public const string TUNNEL_SERVER_MASTER_IP_ADDRESS = "tunnelServerIpAddress";
        public const string TUNNEL_SERVER_MASTER_TSM_BROADCAST_SUBSCRIBE = "tsm_bcast";
        /// <summary>
        /// This key begins with the full text of TUNNEL_SERVER_MASTER_TSM_BROADCAST_SUBSCRIBE
        /// followed by "_healthCheck". A StartsWith("tsm_bcast") test would therefore match both
        /// keys, and only an exact comparison tells them apart.
        /// </summary>
        public const string TUNNEL_SERVER_MASTER_TSM_BROADCAST_SUBSCRIBE_HEALTHCHECK = "tsm_bcast_healthCheck";
        #endregion



        #region key strings for the feature secion of the ini files
        /// <summary>
        /// Every key in this feature group starts with "enable_". That prefix alone does not
        /// identify a single flag.
        /// </summary>
        public const string FEATURE_SECTION = "feature";
        public const string FEATURE_STATS_KINESIS = "enable_stats_kinesis";
        public const string FEATURE_ENABLE_UDP_TUNNELS = "enable_udp_tunnels";
        public const string FEATURE_FULL_TUNNEL = "enable_full_tunnel";
        public const string FEATURE_GREENLET_SWITCH = "enable_greenlet_switch_instrumentation";
        public const string FEATURE_EDCP = "enable_edcp";
        public const string FEATURE_PKI = "enable_pki";
        public const string FEATURE_CIP = "enable_client_initiated_provisions";
        public const string FEATURE_PNAT = "enable_pnat";
        /// <summary>
        /// enable_policy is a leading substring of enable_policy_stats. A prefix or Contains match
        /// on the shorter key would also hit the stats flag, so the comparison has to be exact.
        /// </summary>
        public const string FEATURE_POLICY = "enable_policy";
        public const string FEATURE_SSQ = "enable_ssq";
        public const string FEATURE_CONTENT_STATS = "enable_content_stats";
        public const string FEATURE_POLICY_STATS = "enable_policy_stats";
        public const string FEATURE_TRAFFIC_STATS = "enable_traffic_stats";
        public const string FEATURE_NETWORK_STATSD = "enable_network_statsd";
        public const string FEATURE_TSM_STATSD = "enable_tsm_statsd";
        #endregion

        #region key strings for the stream_publisher secion of the ini files
        /// <summary>
        /// Each of the three IPC URL keys in this section names the same stat kind (content,
        /// policy, traffic) as one of the FEATURE_*_STATS flags above. The URL keys live in their
        /// own section, not in the feature section.
        /// </summary>
        public const string STREAM_PUBLISHER_SECTION = "stream_publisher";
        public const string STREAM_PUBLISHER_CONTENT_STATS_IPC_URL = "content_stats_ipc_url";
        public const string STREAM_PUBLISHER_POLICY_STATS_IPC_URL = "policy_stats_ipc_url";
        public const string STREAM_PUBLISHER_TRAFFIC_STATS_IPC_URL = "traffic_stats_ipc_url";    
        #endregion
        
        #region kinesis metric  strings
        /// <summary>
        /// The keys port and host are generic. The same texts occur in other groups, for example
        /// GRAYLOG2_KEY_HOST is also "host", so their meaning depends on the section they are read
        /// from.
        /// </summary>
        public const string KINESIS_SECTION = "kinesis";
        public const string KINESIS_PORT = "port";
        public const string KINESIS_VALIDATE_CERTS = "validate_certs";
        public const string KINESIS_HOST = "host";
        #endregion
        
        #region key strings for the gateway_client
        /// <summary>
        /// This is an HTTP header name. HTTP treats header names case-insensitively, so a peer may
        /// send it in different letter case. That differs from the ordinal matching that applies to
        /// the JSON keys in this class.
        /// </summary>
        public const string HTTP_HEADER_X_OP_ID = "X-Operation-Id";
        /// <summary>
        /// The text starts with a colon and is not a complete IPv6 address by itself. It cannot be
        /// parsed alone as an address.
        /// </summary>
        public const string GATEWAY_CLIENT_LOCAL_ASSIGNED_ADDRESS = ":250:f243:b601";
        /// <summary>
        /// The text ends with a colon and carries no prefix length. That sets it apart from
        /// TUNNEL_SERVER_BASE_NETWORK, which is in CIDR form.
        /// </summary>
        public const string GATEWAY_CLIENT_OUR_NETWORK = "2001:470:813b:";
        public const string GATEWAY_CLIENT_FAKE_MAC = "aa:bb:cc:aa:bb:cc"; // gateway client doesn't need this, but the gateway does
        /// <summary>
        /// Every request name from here down to GATEWAY_CLIENT_REQUEST_GET_SYSTEMID begins with
        /// "request_". A receiver matching on exact text must use these values unchanged.
        /// </summary>
        public const string GATEWAY_CLIENT_REQUEST_CREATE_USER = "request_create_user";
        public const string GATEWAY_CLIENT_REQUEST_AUTHENTICATE_USER = "request_authenticate_user";
        public const string GATEWAY_CLIENT_REQUEST_LOGIN = "request_login";
        public const string GATEWAY_CLIENT_REQUEST_ATTRIBUTES = "request_attributes";
        public const string GATEWAY_CLIENT_REQUEST_CLIENT_INSTANCE = "request_client_instance";
        public const string GATEWAY_CLIENT_REQUEST_CLIENT_CONFIG = "request_client_config";
        public const string GATEWAY_CLIENT_REQUEST_PKCS12 = "request_pkcs12";
        public const string GATEWAY_CLIENT_REQUEST_UCC = "request_ucc";
        public const string GATEWAY_CLIENT_REQUEST_GET_NETWORKS = "request_get_networks";
        public const string GATEWAY_CLIENT_REQUEST_SET_NETWORK = "request_set_network";
        public const string GATEWAY_CLIENT_REQUEST_REGISTER_CLIENT = "request_register_client";
        public const string GATEWAY_CLIENT_REQUEST_GET_SYSTEMID = "request_get_systemid";
        #endregion

        #region strings for the authorization host
        /// <summary>
        /// The value includes the https scheme and ends without a slash. Any path appended to it
        /// therefore needs its own leading slash.
        /// </summary>
        public const string AUTH_HOST_ENDPOINT = "https://auth.vendor.example";
        /// <summary>
        /// This is a configuration label, not an address. It is PascalCase, unlike most INI keys in
        /// this class.
        /// </summary>
        public const string AUTH_HOST_CONFIG_LABEL = "AuthorizationHost";
        #endregion


        #region key strings for logging configuration
        public const string LOGGER_SECTION = "logger";
        /// <summary>
        /// This key is read from the logger section named just above. The log file names
        /// themselves, such as gateway.log or ncc.log, are defined in the service groups below.
        /// </summary>
        public const string LOGGER_FILE_PATH = "log_file_path";
        #endregion


        #region key strings for the AWS credentials
        public const string AWS_ACCOUNT_SECTION = "aws_account";
        /// <summary>
        /// Only the key names are defined here. The credential values themselves come from the
        /// aws_account section of the INI file at run time.
        /// </summary>
        public const string AWS_ACCOUNT_AWS_ACCESS_KEY_ID = "aws_access_key_id";
        public const string AWS_ACCOUNT_AWS_SECRET_ACCESS_KEY = "aws_secret_access_key";
        #endregion


        #region strings for the platform information
        public const string PLATFORM_INFORMATION_MODE_GATEWAY = "GATEWAY";
        public const string PLATFORM_INFORMATION_MODE_STANDALONE = "STANDALONE";
        public const string PLATFORM_INFORMATION_MODE_HEADLESS = "HEADLESS";
        /// <summary>
        /// The stored text is "HEAD", which does not match the HASUSER wording of the name.
        /// Comparisons must use "HEAD".
        /// </summary>
        public const string PLATFORM_INFORMATION_MODE_HASUSER = "HEAD";

        public const string PLATFORM_INFORMATION_OS_TYPE_WINDOWS = "WINDOWS";
        public const string PLATFORM_INFORMATION_OS_TYPE_MACOS = "MACOS";
        public const string PLATFORM_INFORMATION_OS_TYPE_ANDROID = "ANDROID";
        public const string PLATFORM_INFORMATION_OS_TYPE_IOS = "IOS";
        public const string PLATFORM_INFORMATION_OS_TYPE_LINUX = "LINUX";
        /// <summary>
        /// PIC is an upper-case code like the other OS types. The PRETTY_PIC text on the next line
        /// contains a space and mixed case, so it does not follow that code pattern.
        /// </summary>
        public const string PLATFORM_INFORMATION_OS_TYPE_PIC = "PIC";
        public const string PLATFORM_INFORMATION_OS_TYPE_PRETTY_PIC = "IPSEC Gateway";

        /// <summary>
        /// The text "Unknown" is mixed case. CONFIG_TAG_ENVIRONMENT_UNKNOWN and
        /// DIRECT_CONNECTION_ALLOWED_UNKNOWN hold upper-case "UNKNOWN", so the two spellings are
        /// not equal under case-sensitive comparison.
        /// </summary>
        public const string PLATFORM_INFORMATION_UNKNOWN_ARCHITECTURE = "Unknown";
        public const string PLATFORM_INFORMATION_ARCH_X64 = "x64";
        public const string PLATFORM_INFORMATION_ARCH_X86 = "x86";
        /// <summary>
        /// The value for the IA64 constant is the word "Itanium", not "IA64". A match against an
        /// architecture code text would need this exact word.
        /// </summary>
        public const string PLATFORM_INFORMATION_ARCH_IA64 = "Itanium";
        public const string PLATFORM_INFORMATION_ARCH_ARM = "ARM";

        public const string PLATFORM_INFORMATION_OS_NAME_WIN7 = "Windows 7";
        public const string PLATFORM_INFORMATION_OS_NAME_WINSVR2008R2 = "Windows Server 2008 R2";
        public const string PLATFORM_INFORMATION_OS_NAME_WINSVR2008 = "Windows Server 2008";
        public const string PLATFORM_INFORMATION_OS_NAME_WINVISTA = "Windows Vista";
        public const string PLATFORM_INFORMATION_OS_NAME_WINSVR2003R2 = "Windows Server 2003 R2";
        public const string PLATFORM_INFORMATION_OS_NAME_WINHOME = "Windows Home Server";
        public const string PLATFORM_INFORMATION_OS_NAME_WINSVR2003 = "Windows Server 2003";
        public const string PLATFORM_INFORMATION_OS_NAME_WINXPPRO64 = "Windows XP Pro x64";
        public const string PLATFORM_INFORMATION_OS_NAME_WINXP = "Windows XP";
        /// <summary>
        /// The two entries ending in "or later" are open-ended names. Unlike the other OS names in
        /// this list, they do not name one exact release.
        /// </summary>
        public const string PLATFORM_INFORMATION_OS_NAME_WIN8 = "Windows 8 or later";
        public const string PLATFORM_INFORMATION_OS_NAME_WINSVR2012 = "Windows Server 2012 or later";
        #endregion


        #region strings for the MasterController setup/tags
        /// <summary>
        /// These are DNS-SD service type strings in the underscore service-and-protocol form. The
        /// first three end with a trailing dot.
        /// </summary>
        public const string MASTER_CONTROLLER_TAG_MAC_SMB_MDNS_TYPE = "_smb._tcp.";
        public const string MASTER_CONTROLLER_TAG_MAC_SCREENSHARE_MDNS_TYPE = "_rfb._tcp.";
        public const string MASTER_CONTROLLER_TAG_MAC_AFP_MDNS_TYPE = "_afpovertcp._tcp.";
        /// <summary>
        /// This type has no trailing dot, unlike the three above. An exact comparison against a
        /// dotted form of the same service will not match unless one side is normalised.
        /// </summary>
        public const string MASTER_CONTROLLER_TAG_MAC_DAAP_MDNS_TYPE = "_daap._tcp";
        #endregion


        #region strings for the client configuration file

        /// <summary>
        /// Tags in this group are mostly camelCase. Some are PascalCase (MasterController,
        /// Networks, HeadlessModeEnabled), and some are file names or paths rather than key names.
        /// </summary>
        public const string CONFIG_TAG_DEFAULTNETWORK = "default";
        public const string CONFIG_TAG_EMAIL = "email";
        public const string CONFIG_TAG_SYSTEMID = "systemId";
        public const string CONFIG_TAG_FIRSTNAME = "firstName";
        public const string CONFIG_TAG_LASTNAME = "lastName";
        public const string CONFIG_TAG_PASSWORD = "password";
        public const string CONFIG_TAG_ACTIVATIONKEY = "activationKey";
        /// <summary>
        /// This is an absolute path, so it resolves the same way regardless of the working
        /// directory.
        /// </summary>
        public const string CONFIG_TAG_FILENAME = "/opt/ncx/ncc/conf/client.conf";
        /// <summary>
        /// This path is relative, so it resolves against the process's current working directory at
        /// the time of use, which can differ between a service and an interactive run.
        /// </summary>
        public const string CONFIG_TAG_TEST_FILENAME = "./client.conf";
        /// <summary>
        /// The leading slash makes this a rooted path. Path.Combine(baseDir, it) returns just
        /// "/client.conf" and discards baseDir, so joining it to a directory needs string
        /// concatenation or trimming the slash first.
        /// </summary>
        public const string CONFIG_TAG_ANDROID_FILENAME = "/client.conf";
        /// <summary>
        /// This is a bare file name with no directory part. It has to be joined to some directory
        /// before it can be opened.
        /// </summary>
        public const string CONFIG_TAG_IOS_FILENAME = "com.nordaria.config.plist";
        public const string CONFIG_TAG_MACOSX_FILENAME = "/Library/Preferences/com.nordaria.config.plist";
        public const string CONFIG_TAG_ROOT = "root";
        public const string CONFIG_TAG_ENVIRONMENT = "environment";
        public const string CONFIG_TAG_ENVIRONMENT_UNKNOWN = "UNKNOWN";
        public const string CONFIG_TAG_MASTERCONTROLLER = "MasterController";
        public const string CONFIG_TAG_REMOTELOGGER = "RemoteLogger";
        public const string CONFIG_TAG_REMOTELOGGERPORT = "RemoteLoggerPort";
        public const string CONFIG_TAG_MCPORT = "MCPort";
        public const string CONFIG_TAG_NETWORKS = "Networks";
        // ReSharper disable once UnusedMember.Global
        public const string CONFIG_TAG_HEADLESS = "HeadlessModeEnabled";
        /// <summary>
        /// These are the two values paired with the headless key. The comparison is case-sensitive,
        /// so "yes" or "YES" would equal neither.
        /// </summary>
        public const string CONFIG_TAG_HEADLESSENABLED = "Yes";
        public const string CONFIG_TAG_HEADLESSDISABLED = "No";
        /// <summary>
        /// This absolute path is separate from the client.conf locations above. The system id is
        /// read from its own file.
        /// </summary>
        public const string CONFIG_TAG_SYSTEMIDFILE = "/etc/evvedex.conf";
        public const string CONFIG_TAG_HTTPLIBRARY = "httpLibrary";
        /// <summary>
        /// "native" is a value for the httpLibrary key, not a key itself.
        /// </summary>
        public const string CONFIG_TAG_NATIVE = "native";
        public const string CONFIG_TAG_IGNOREUPGRADE = "ignoreUpgrade";
        // ReSharper disable once UnusedMember.Global
        public const string CONFIG_TAG_TOLERANCE = "tolerance";
        public const string CONFIG_TAG_REPORTINTERVALSECONDS = "reportIntervalSeconds";
        public const string CONFIG_TAG_PERSESSIONTILE = "perSessionTileSize";
        public const string CONFIG_TAG_TOTALTILE = "totalTileSize";
        public const string CONFIG_TAG_TILEFILEPATH = "tileFilePath";
        public const string CONFIG_TAG_UDP_ENABLED = "udpEnabled";
        public const string CONFIG_TAG_AUTHENTICATIONTOKEN = "authenticationToken";
        public const string CONFIG_TAG_PKI_ENABLED = "pkiEnabled";
        public const string CONFIG_TAG_PKCS12_PASSPHRASE = "pkcs12Passphrase";
        public const string CONFIG_TAG_PKCS12_RENEWAL_REQUIRED = "pkcs12RenewalRequired";
        public const string CONFIG_TAG_ACTIVETOKEN = "activeToken";
        public const string CONFIG_TAG_RESOURCE = "resource";
        public const string CONFIG_TAG_USERDEVICE = "userDevice";
        public const string CONFIG_TAG_HEADLESSDEVICE = "headlessDevice";
        public const string CONFIG_TAG_APIKEYFILEENVIRONMENTNAME = "apikeyfile";
        /// <summary>
        /// APIKEY and apiKey on the next line differ only in letter case. Ordinal comparison keeps
        /// them distinct, but a case-insensitive lookup would treat them as the same key.
        /// </summary>
        public const string CONFIG_TAG_APIKEYNAME = "APIKEY";
        public const string CONFIG_TAG_APIKEY = "apiKey";
        public const string CONFIG_TAG_INFRAAUTH = "infraAuth";
        public const string CONFIG_TAG_DISABLECCU = "disableCCU";
        public const string CONFIG_TAG_INSTALLATIONPACKAGETYPE = "installationPackageType";

        /// <summary>
        /// The name starts with a dot, which hides the file by default in directory listings on
        /// Unix-like systems.
        /// </summary>
        public const string CONFIG_TAG_CLIENT_ATTRIBUTES_FILENAME = ".gatewayattributes";

        public const string CONFIG_TAG_IPFORWARDINGENABLED = "IpForwardingEnabled";
        public const string CONFIG_TAG_ORG = "orgName";

        public const string CONFIG_TAG_IPV6_ENABLED = "Ipv6Enabled";
        /// <summary>
        /// Ipv6Enabled is a leading substring of Ipv6EnabledByMC. A prefix match would hit both
        /// keys, so an exact comparison is needed to read the local setting alone.
        /// </summary>
        public const string CONFIG_TAG_IPV6_ENABLED_BY_MC = "Ipv6EnabledByMC";
        /// <summary>
        /// The values stored under this key appear in the Authentication Contexts group: machine,
        /// user_standard and user_sso.
        /// </summary>
        public const string CONFIG_TAG_AUTH_CONTEXT = "authenticationContext";
        public const string CONFIG_TAG_REFLECTION_ENABLED = "reflectionEnabled";
        /// <summary>
        /// This has the same text as NCA_CONFIG_TAG_LISTENING_PORT. The two names are independent
        /// constants with equal values.
        /// </summary>
        public const string CONFIG_TAG_LISTENING_PORT = "listeningport";
        /// <summary>
        /// The value is "LogLevel", while NCA_CONFIG_TAG_LOG_LEVEL is "loglevel". These differ
        /// under case-sensitive lookup.
        /// </summary>
        public const string CONFIG_TAG_LOG_LEVEL = "LogLevel";

        /// <summary>
        /// The section name contains a hyphen, unlike the underscore-named sections elsewhere. The
        /// three keys below it are read within this section.
        /// </summary>
        public const string CONFIG_TAG_OVERRIDE_SECTION = "ts-override";
        public const string CONFIG_TAG_OVERRIDE_EXTERNAL_TS_ADDR = "external_ts_addr";
        public const string CONFIG_TAG_OVERRIDE_LOCAL_LAN_TS_ADDR = "local_lan_ts_addr";
        public const string CONFIG_TAG_OVERRIDE_CIPHERS = "ciphers";
        #endregion

        #region string for UCC
        /// <summary>
        /// The URL and port texts equal TUNNEL_SERVER_LOGGINGURL and TUNNEL_SERVER_LOGGINGPORT.
        /// UCC_TAG_LOGGINGSEVERITY, however, is "severity" and not "loggingSeverity", so the two
        /// groups cannot be swapped wholesale.
        /// </summary>
        public const string UCC_TAG_LOGGINGURL = "loggingURL";
        public const string UCC_TAG_LOGGINGPORT = "loggingPort";
        public const string UCC_TAG_LOGGINGPARAMS = "loggingParams";
        public const string UCC_TAG_LOGGINGSEVERITY = "severity";
        #endregion

        #region strings for the test tool
        // strings for the common unit test tool, stubbed out strings

        public const string UNITTEST_APPLICATION_DEFAULT_OUTPUT = "application_test_tool: sleep 1 second";
   
        #endregion string for UCC

        #region strings for the status display

        public const string DISPLAY_MESSAGE_MC_MESSAGE_TITLE = "Message From Nordaria";
        /// <summary>
        /// The same title text is held by DISPLAY_MESSAGE_VIRTUAL_INTERFACE_PROBLEM_2_TITLE and
        /// DISPLAY_MESSAGE_SVC_NOT_FOUND_TITLE. Each name is a separate constant, so editing one
        /// title leaves the others as they are.
        /// </summary>
        public const string DISPLAY_MESSAGE_VIRTUAL_INTERFACE_PROBLEM_TITLE = "Your installation is not complete:";
        public const string DISPLAY_MESSAGE_VIRTUAL_INTERFACE_PROBLEM_BODY = "The Nordaria driver was not fully initialized or conflicts with another installed driver. Please reboot your machine. If necessary re-run the Nordaria NetCloud Exchange installer after rebooting. For additional help, please visit Nordaria Support at www.vendor.example/support";
        public const string DISPLAY_MESSAGE_VIRTUAL_INTERFACE_PROBLEM_2_TITLE = "Your installation is not complete:";
        public const string DISPLAY_MESSAGE_VIRTUAL_INTERFACE_PROBLEM_2_BODY = "Nordaria NetCloud Exchange is unable to determine the macOS version. It appears that the Nordaria driver was not fully initialized or conflicts with another installed driver. Please reboot your machine. If necessary re-run the Nordaria NetCloud Exchange installer after rebooting. For additional help, please visit Nordaria Support at www.vendor.example/support";
        public const string DISPLAY_MESSAGE_KEXT_APPROVAL_NEEDED_TITLE = "System Software User Approval";
        /// <summary>
        /// The body contains escaped double quotes (\") around the company name. They appear as
        /// literal quote marks in the displayed text.
        /// </summary>
        public const string DISPLAY_MESSAGE_KEXT_APPROVAL_NEEDED_BODY = "The Nordaria NetCloud Exchange kernel extension must be approved before it will load properly. Please allow the system software developed by \"Nordaria, Inc.\" in the Security and Privacy System Preferences. For additional help,please visit Nordaria Support at www.vendor.example/support";
        public const string DISPLAY_MESSAGE_REGION_SG_UNAVAILABLE = "Hang tight! We're setting up a Secure Gateway in your region for better performance and security. Please try logging in again in 5 minutes.";
        public const string DISPLAY_MESSAGE_SVC_NOT_FOUND_TITLE = "Your installation is not complete:";
        public const string DISPLAY_MESSAGE_SVC_NOT_FOUND_BODY = "The Nordaria NetCloud Exchange Service seems to be missing, please reboot your machine. If necessary run a repair of the Nordaria NetCloud Exchange after rebooting. For additional help, please visit Nordaria Support at www.vendor.example/support";
        public const string DISPLAY_MESSAGE_NAME_CONFLICT_TITLE = "Duplicate Computer Name.";
        public const string DISPLAY_MESSAGE_NAME_CONFLICT_WEB_URL = "https://vendor.example/resources_and_support";
        public const string DISPLAY_MESSAGE_MAC_NAME_CONFLICT_WEB_URL = "https://vendor.example/resources_and_support";
        #endregion

        #region strings for the TRAY commands
        /// <summary>
        /// Both launcher paths are absolute. Starting a process through them does not search PATH,
        /// so a launcher installed elsewhere is not found through these values.
        /// </summary>
        public const string TRAY_CMD_WEB_BROWSER1 = "/usr/bin/xdg-open";
        public const string TRAY_CMD_WEB_BROWSER2 = "/usr/bin/sensible-browser";

        /// <summary>
        /// Same text as NCA_TRAY_ERROR_ARGTABLE_PARSING. Many TRAY_MESSAGE_* values below also
        /// equal NCA_TRAY_* values, but each pair is two constants and must be edited separately.
        /// </summary>
        public const string TRAY_MESSAGE_ERROR_ARGTABLE_PARSING = "error parsing argtable";
        public const string TRAY_MESSAGE_USAGE = "Usage: evvedex";

        /// <summary>
        /// The message names the --prompt option, so renaming that command-line option would leave
        /// this text out of step with it.
        /// </summary>
        public const string TRAY_MESSAGE_ERROR_USERPASS_FAIL = "Username, password, and optionally an account name are required, if --prompt is not specified.";
        /// <summary>
        /// The two option errors expect the literal answers yes or no. The option names ipv6-enable
        /// and full-tunnel-enable are embedded in the texts.
        /// </summary>
        public const string TRAY_MESSAGE_ERROR_IPV6_FAIL = "yes or no must be specified for the ipv6-enable option";
        public const string TRAY_MESSAGE_ERROR_FT_FAIL = "yes or no must be specified for the full-tunnel-enable option";
        public const string TRAY_MESSAGE_VERSION_TITLE = "Nordaria NetCloud Exchange Client:";
        public const string TRAY_MESSAGE_STATUS_TITLE = "Client status:";
        public const string TRAY_MESSAGE_STATUS_ID = "Client ID:";
        public const string TRAY_MESSAGE_STATUS_GATEWAY = "Client State:";
        public const string TRAY_MESSAGE_STATUS_TUNNEL = "Connection State:";
        /// <summary>
        /// Same text as NCA_TRAY_STATUS_FAIL. The status labels around it (title, ID, state,
        /// tunnel) likewise match their NCA_TRAY_STATUS_* counterparts by value.
        /// </summary>
        public const string TRAY_MESSAGE_STATUS_FAIL = "Failed to retrieve the client status!";
        public const string TRAY_MESSAGE_AUTHENTICATING = "Authenticating user:";
        public const string TRAY_MESSAGE_OKAY = "okay";
        public const string TRAY_MESSAGE_FAILED = "failed";
        public const string TRAY_MESSAGE_FAILED_REQUEST = "failed request";
        public const string TRAY_MESSAGE_FAILED_NETWORKS = "Failed to obtain the list of available networks.";
        public const string TRAY_MESSAGE_CONNECT_START = "Connecting ...";
        public const string TRAY_MESSAGE_INITIATE = "initiated ...";
        public const string TRAY_MESSAGE_INITIATE_FAILED = "failed to initiate";
        public const string TRAY_MESSAGE_DISCONNECT_START = "Disconnecting ...";
        public const string TRAY_MESSAGE_SELECT_START = "Selecting network";
        public const string TRAY_MESSAGE_NO_ACTION = "No action requested.";
        public const string TRAY_MESSAGE_NO_CLIENT = "Failed to communicate with the client or reach ready state, aborting";
        public const string TRAY_MESSAGE_NETWORK_LIST_START = "Available networks:";
        /// <summary>
        /// This marker is appended beside one entry of the list introduced by
        /// TRAY_MESSAGE_NETWORK_LIST_START, rather than standing alone.
        /// </summary>
        public const string TRAY_MESSAGE_NETWORK_LIST_CURRENT = "(current)";
        public const string TRAY_MESSAGE_ALREADY_CONNECTED = "client is already connected ...";
        public const string TRAY_MESSAGE_LOGOUT_START = "Logging out ...";

        /// <summary>
        /// These IP status texts combine as a label followed by a value. For example,
        /// TRAY_MESSAGE_STATUS_IP with TRAY_MESSAGE_STATUS_IPV4_IPV6 reads "IP version(s): IPv4 and
        /// IPv6" when joined with a space.
        /// </summary>
        public const string TRAY_MESSAGE_STATUS_IP = "IP version(s):";
        public const string TRAY_MESSAGE_STATUS_IPV4_ONLY = "IPv4 only";
        public const string TRAY_MESSAGE_STATUS_IPV4_IPV6 = "IPv4 and IPv6";
        public const string TRAY_MESSAGE_STATUS_IP_UNKNOWN = "unknown";
        public const string TRAY_MESSAGE_STATUS_IP_SOURCE = "IP setting:";
        public const string TRAY_MESSAGE_STATUS_IP_MC = "remote configuration";
        public const string TRAY_MESSAGE_STATUS_IP_LOCAL = "local configuration";
        public const string TRAY_MESSAGE_IPV6_SETTING_START = "Setting local IPv6 enable configuration ...";

        /// <summary>
        /// These full-tunnel status words are lower case. They sit after the "Secure Internet
        /// Access:" label in the same way as the IP texts above.
        /// </summary>
        public const string TRAY_MESSAGE_STATUS_FULL_TUNNEL = "Secure Internet Access:";
        public const string TRAY_MESSAGE_STATUS_FT_UNKNOWN = "unknown";
        public const string TRAY_MESSAGE_STATUS_FT_ENABLED = "enabled";
        public const string TRAY_MESSAGE_STATUS_FT_DISABLED = "disabled";
        public const string TRAY_MESSAGE_STATUS_FT_LOCALLY = "locally";
        public const string TRAY_MESSAGE_STATUS_FT_BY_USER = "by user";
        public const string TRAY_MESSAGE_STATUS_LOGGED_IN = "Logged in:";
        public const string TRAY_MESSAGE_STATUS_UNKNOWN = "Unknown";
        public const string TRAY_MESSAGE_FULL_TUNNEL_ENABLING = "Enabling Secure Internet Access ...";
        public const string TRAY_MESSAGE_FULL_TUNNEL_DISABLING = "Disabling Secure Internet Access ...";
        public const string TRAY_MESSAGE_FULL_TUNNEL_NOT_ALLOWED = "Secure Internet Access is disabled for this device. Preventing override.";

        public const string TRAY_MESSAGE_NOT_ALLOWED_MACHINE_AUTH = "The requested action is not allowed on a device authenticated client.";

        public const string TRAY_MESSAGE_LOGIN_APIKEY_OK = "Sent login command with device authentication key.";
        public const string TRAY_MESSAGE_LOGIN_APIKEY_FAILED = "Unable to send login command with device authentication key.";
        /// <summary>
        /// The prefix ends without a space and the postfix starts with a comma. Joining them around
        /// an account name needs a space after the prefix: prefix + " acme" + postfix gives "Failed
        /// to get the login type for account name acme, login failed!".
        /// </summary>
        public const string TRAY_MESSAGE_LOGIN_CHECK_ORG_FAILED_PREFIX = "Failed to get the login type for account name";
        public const string TRAY_MESSAGE_LOGIN_CHECK_ORG_FAILED_POSTFIX = ", login failed!";
        public const string TRAY_MESSAGE_LOGIN_NOUSER = "No username, login failed!";
        public const string TRAY_MESSAGE_LOGIN_NOPASSWORD = "No password, login failed!";
        public const string TRAY_MESSAGE_LOGIN_LAUNCH_BROWSER = "Launching web browser";
        /// <summary>
        /// The text ends with "at" and no trailing space or colon. A login address appended after
        /// it needs its own separator.
        /// </summary>
        public const string TRAY_MESSAGE_LOGIN_NO_AUTO_BROWSER = "Unable to launch web browser automatically. Please use a web browser to login at";
        public const string TRAY_MESSAGE_LOGIN_NOAUTHTOKEN = "No authentication token, login failed!";
        public const string TRAY_MESSAGE_LOGIN_AUTH_SAVE_FAILED = "Unable to save authentication token, login failed!";
        /// <summary>
        /// The "-- " lines are follow-up notes after an empty or rejected entry. The prompt lines
        /// end with a colon, where the input is read.
        /// </summary>
        public const string TRAY_MESSAGE_ASK_AUTH_NOTOKEN = "-- no authentication token entered";
        public const string TRAY_MESSAGE_ASK_AUTH_VERBOSE_PROMPT = "Please enter the authentication token from your web browser.";
        public const string TRAY_MESSAGE_ASK_AUTH_PROMPT = "Authentication Token:";
        public const string TRAY_MESSAGE_BAD_AUTH_TOKEN = "-- invalid authentication token, please enter it again.";
        public const string TRAY_MESSAGE_ASK_PASSWORD_PROMPT = "Password:";
        public const string TRAY_MESSAGE_ASK_PASSWORD_NOPASSWORD = "-- no password entered";
        public const string TRAY_MESSAGE_ASK_USER_VERBOSE_PROMPT = "Please enter your username and password.";
        public const string TRAY_MESSAGE_ASK_ZTNI_VERBOSE_PROMPT = "Please enter your Zero Trust Network ID.";
        public const string TRAY_MESSAGE_ASK_USER_PROMPT = "Username:";
        public const string TRAY_MESSAGE_ASK_ZTNI_PROMPT = "ZTNI:";
        public const string TRAY_MESSAGE_ASK_USER_NOUSER = "-- no username entered";
        /// <summary>
        /// This prompt is split across two constants. PROMPT1 ends without punctuation and
        /// continues in PROMPT2, so both are shown in order to make one sentence.
        /// </summary>
        public const string TRAY_MESSAGE_ASK_ORG_VERBOSE_PROMPT1 = "Please enter your account name, if you have one, to authenticate";
        public const string TRAY_MESSAGE_ASK_ORG_VERBOSE_PROMPT2 = "this client with the Nordaria NetCloud Exchange service.";
        /// <summary>
        /// The account name is optional. Pressing enter gives an empty entry, which this prompt
        /// presents as "None".
        /// </summary>
        public const string TRAY_MESSAGE_ASK_ORG_PROMPT = "Account Name (optional, press enter for None):";
        public const string TRAY_MESSAGE_TOKEN_STORED = "Authentication token was successfully stored!";
        public const string TRAY_MESSAGE_TOKEN_FAILED = "Failed to store the authentication token!";
        public const string TRAY_MESSAGE_TOKEN_INVALID = "The token provided is invalid.";

        #endregion TRAY commands

        #region constants for the route manager

        // ReSharper disable once InconsistentNaming
        public const string ROUTEMGR_MAC_MODULE_IDENTIFIER = "com.nordaria.ncxclient";
        /// <summary>
        /// These are macOS dynamic store key parts. The prefixes end with a slash and the postfixes
        /// start with one, so prefix + serviceId + "/DNS" gives
        /// "State:/Network/Service/&lt;serviceId&gt;/DNS".
        /// </summary>
        public const string ROUTEMGR_MAC_SERVICE_ORDERS_KEY = "ServiceOrder";
        public const string ROUTEMGR_MAC_NETWORK_SERVICE_KEY_PREFIX = "State:/Network/Service/";
        public const string ROUTEMGR_MAC_NETWORK_SERVICE_KEY_SETUP_PREFIX = "Setup:/Network/Service/";
        public const string ROUTEMGR_MAC_NETWORK_INTERFACE_KEY_PREFIX = "State:/Network/Interface/";
        public const string ROUTEMGR_MAC_NETWORK_INTERFACE_KEY_POSTFIX = "/Interface";
        public const string ROUTEMGR_MAC_NETWORK_LINK_KEY_POSTFIX = "/Link";
        public const string ROUTEMGR_MAC_NETWORK_LINKQUALITY_KEY_POSTFIX = "/LinkQuality";
        public const string ROUTEMGR_MAC_NETWORK_DNS_KEY_POSTFIX = "/DNS";
        public const string ROUTEMGR_MAC_NETWORK_DHCP_KEY_POSTFIX = "/DHCP";
        /// <summary>
        /// The Setup: and State: keys for the global IPv4 entry share the same path tail but belong
        /// to different store namespaces. ROUTEMGR_MAC_STATE_NETWORK_V4 holds the State: form.
        /// </summary>
        public const string ROUTEMGR_MAC_GLOBAL_INTERFACE_IPV4 = "Setup:/Network/Global/IPv4";
        public const string ROUTEMGR_MAC_GLOBAL_DNS_CONFIGURATION = "State:/Network/Global/DNS";
        public const string ROUTEMGR_MAC_SERVER_ADDRESSES_KEY = "ServerAddresses";
        public const string ROUTEMGR_MAC_OPTION_54_KEY = "Option_54";
        public const string ROUTEMGR_MAC_STATE_NETWORK_V4 = "State:/Network/Global/IPv4";

        /// <summary>
        /// Treated as a set of characters, this holds the digits, the dot and the letters d, e, f,
        /// a, u, l and t. A per-character filter against it keeps both dotted IPv4 text and the
        /// word default.
        /// </summary>
        public const string ROUTEMGR_MAC_GET_VALID_VALUE_CHARS = ".0123456789default";
        public const string ROUTEMGR_MAC_GET_DEFAULT_VALUE = "default";
        /// <summary>
        /// This is the all-zero IPv4 text. It is the numeric form that stands beside the word
        /// "default" in ROUTEMGR_MAC_GET_DEFAULT_VALUE.
        /// </summary>
        public const string ROUTEMGR_MAC_GET_NUMERIC_DEFAULT_VALUE = "0.0.0.0";
        /// <summary>
        /// The host and net command prefixes end without a trailing space. An argument appended to
        /// them needs a leading space: prefix + " " + target.
        /// </summary>
        public const string ROUTEMGR_MAC_GET_HOST_PREFIX = "route -n get -host";
        public const string ROUTEMGR_MAC_GET_NET_PREFIX = "route -n get -net";
        /// <summary>
        /// Unlike the host and net prefixes, this is a complete command that takes no argument.
        /// </summary>
        public const string ROUTEMGR_MAC_GET_DEFAULT = "route -n get default";
        /// <summary>
        /// These are labels found in `route -n get` output, for example a line "gateway:
        /// &lt;addr&gt;". Each ends with the colon, so the value is what follows it, after trimming
        /// the whitespace.
        /// </summary>
        public const string ROUTEMGR_MAC_GET_GATEWAY = "gateway:";
        public const string ROUTEMGR_MAC_GET_DESTINATION = "destination:";
        public const string ROUTEMGR_MAC_GET_MASK = "mask:";
        /// <summary>
        /// The two route store files use different extensions (.dat and .txt). Both are bare names
        /// with no directory.
        /// </summary>
        public const string ROUTEMGR_STORE_FILENAME = "route-store.dat";
        public const string ROUTEMGR_TUNNEL_STORE_FILENAME = "route-tunnel-store.txt";

        #endregion

        #region constants for the DNS manger
        /// <summary>
        /// This backup path is absolute and fixed. It does not depend on the current user or the
        /// working directory.
        /// </summary>
        public const string DNSMGR_MAC_BACKUP_FILE = "/Library/Preferences/Nordaria/config_backup.plist";

        #endregion

        #region constants for pGateway service and tray

        /// <summary>
        /// These are Windows service registration strings: name, display name, description, log and
        /// load order group. The pNCA and ncahelper groups below follow the same layout.
        /// </summary>
        public const string APPLICATION_SERVICE_NAME = "pGateway";
        public const string APPLICATION_SERVICE_DISPLAY_NAME = "Nordaria NetCloud Exchange Client Service";
        public const string APPLICATION_SERVICE_DESCRIPTION = "Nordaria NetCloud Exchange provides extended networking capabilities.";
        public const string APPLICATION_SERVICE_LOG = "gateway.log";
        /// <summary>
        /// NetworkProvider is also the load order group for NCA_SERVICE_LOADORDERGROUP and
        /// NCAHELPER_SERVICE_LOADORDERGROUP. The three constants are separate even though they hold
        /// the same value.
        /// </summary>
        public const string APPLICATION_SERVICE_LOADORDERGROUP = "NetworkProvider";
        public const string APPLICATION_TRAY_NAME = "pTray";
        public const string APPLICATION_TRAY_WINDOW_NAME = "Nordaria NetCloud Exchange Client";
        /// <summary>
        /// tray.log is also NCA_TRAY_LOG, and system.log and auth.log repeat in the NCA group.
        /// Files with these names collide if both programs write to the same directory.
        /// </summary>
        public const string APPLICATION_TRAY_LOG = "tray.log";

        // ReSharper disable once InconsistentNaming
        public const string APPLICATION_SYSTEM_LOG = "system.log";

        // ReSharper disable once InconsistentNaming
        public const string APPLICATION_AUTH_LOG = "auth.log";

        #endregion

        #region constants for pNCA service and tray

        /// <summary>
        /// The service name, tray name and log name differ from the pGateway group, while the load
        /// order group and description text are shared with it.
        /// </summary>
        public const string NCA_SERVICE_NAME = "pNCA";
        public const string NCA_SERVICE_DISPLAY_NAME = "Nordaria NetCloud Exchange";
        public const string NCA_SERVICE_DESCRIPTION = "Nordaria NetCloud Exchange provides extended networking capabilities.";
        public const string NCA_SERVICE_LOG = "ncc.log";
        public const string NCA_SERVICE_LOADORDERGROUP = "NetworkProvider";
        public const string NCA_TRAY_NAME = "pNcaTray";
        public const string NCA_TRAY_WINDOW_NAME = "Nordaria NetCloud Exchange Client";
        public const string NCA_TRAY_LOG = "tray.log";

        // Log files
        public const string NCA_SYSTEM_LOG = "system.log";
        public const string NCA_AUTH_LOG = "auth.log";

        /// <summary>
        /// This app group text is identical to NCA_MACOS_APP_GROUP. The iOS and macOS names are two
        /// constants holding one value.
        /// </summary>
        public const string NCA_IOS_APP_GROUP = "group.com.nordaria.netcloud.ncxclient"; // IOS app group name

        public const string NCA_IOS_CLIENT_LOG = "nc-agent.log";

        public const string NCA_MACOS_APP_GROUP = "group.com.nordaria.netcloud.ncxclient";
        public const string NCA_EXTENSION_LOG = "nc-extension.log";

        /// <summary>
        /// This is a directory name, not a path. It has to be joined under some container directory
        /// before use.
        /// </summary>
        public const string NCA_IOS_SHARED_COPY_DIR = "Shared";

        /// <summary>
        /// The config store and run file names are bare names. Where they are created depends on
        /// the directory they are joined with.
        /// </summary>
        public const string NCA_CONFIG_STORE_FILENAME = "ncx-store.txt";
        public const string NCA_RUN_FILENAME = "pnca.run";

        // UI strings
        public const string NCA_TRAY_ABOUT_TITLE = "About";
        public const string NCA_TRAY_AUTHENTICATING = "Authenticating user:";
        public const string NCA_TRAY_AUTH_CANCELLED = "Authentication Cancelled.";
        public const string NCA_TRAY_AUTH_FAILED = "Authentication failed!";
        /// <summary>
        /// The text contains a \n escape, so it displays on two lines: "Authentication Required"
        /// and then "Please sign-in...".
        /// </summary>
        public const string NCA_TRAY_AUTH_REQUIRED = "Authentication Required\nPlease sign-in...";
        public const string NCA_TRAY_AUTH_SUCCESS = "Authentication Success!";
        public const string NCA_TRAY_BEHIND_NCE = "On-site detected. Please login using the Nordaria NCX Portal.";
        public const string NCA_TRAY_CANCEL = "Cancel";
        public const string NCA_TRAY_CLEAR = "Clear";
        public const string NCA_TRAY_CLEAR_LOG_FILES = "Clear log files";
        public const string NCA_TRAY_CLEAR_LOG_FILES_CONFIRMATION = "Are you sure you want to delete the logs permanently?";
        public const string NCA_TRAY_CLIENT_UP_TO_DATE = "Client up to date.";
        public const string NCA_TRAY_CONFIG_ERROR = "There was an error fetching client configuration, disconnecting...";
        public const string NCA_TRAY_CONFIG_IDLED = "Sending Config, IDLED state.";
        public const string NCA_TRAY_CONNECT_START = "Connecting ...";
        public const string NCA_TRAY_CONNECTED_TO = "Connected to:";
        public const string NCA_TRAY_CONTACT_SUPPORT = "Please contact support for assistance.";
        public const string NCA_TRAY_COPYRIGHT = "Copyright Nordaria Inc.";
        public const string NCA_TRAY_CURRENT_VERSION = "Current Version:";
        public const string NCA_TRAY_NORDARIA_TITLE = "Nordaria";
        public const string NCA_TRAY_DISCONNECT_START = "Disconnecting ...";
        public const string NCA_TRAY_DISCOVERY_SERVICES_UNREACHABLE = "Discovery services unreachable, please check your network connection and try again.";
        public const string NCA_TRAY_DOWNLOAD = "Download";
        public const string NCA_TRAY_EMAIL_ADDRESS = "Email Address";
        public const string NCA_TRAY_ENTER_EMAIL = "Please enter a valid Email address.";
        public const string NCA_TRAY_ERROR_ARGTABLE_PARSING = "error parsing argtable";
        public const string NCA_TRAY_EXPORT = "Export";
        public const string NCA_TRAY_EXPORT_LOG_FILES = "Export log files";
        public const string NCA_TRAY_EXPORT_LOG_LOCATION = "Select location to export logs";
        public const string NCA_TRAY_FAILED = "failed";
        /// <summary>
        /// The text ends with a \n. Anything appended after it starts on a new line.
        /// </summary>
        public const string NCA_TRAY_FAILED_LOGOUT = "Failed Logout!\n";
        public const string NCA_TRAY_FAILED_REQUEST = "failed request";
        public const string NCA_TRAY_GATEWAY_CONNECTED = "Connected to Service Gateway.";
        public const string NCA_TRAY_GATEWAY_CONNECTING = "Connecting to Service Gateway...";
        public const string NCA_TRAY_GATEWAY_DISCONNECTED = "Disconnected from Service Gateway.";
        public const string NCA_TRAY_GATEWAY_DISCONNECTING = "Disconnecting from Service Gateway...";
        /// <summary>
        /// The embedded \n breaks the message after "unreachable,". Controls that do not honour
        /// newlines show it on one line.
        /// </summary>
        public const string NCA_TRAY_GATEWAY_DISCONNETED_NCXSG_UNREACHABLE = "Service Gateway unreachable,\nplease check your network connection.";
        public const string NCA_TRAY_INITIATE = "initiated ...";
        public const string NCA_TRAY_INITIATE_FAILED = "failed to initiate";
        public const string NCA_TRAY_INVALID_EMAIL_ADDRESS = "Invalid Email Address";
        public const string NCA_TRAY_LATEST_VERSION = "Latest Version:";
        public const string NCA_TRAY_LOGIN = "Login";
        public const string NCA_TRAY_LOGOUT_SUCCESS = "Successfully logged out.";
        public const string NCA_TRAY_LOG_LEVEL = "Log Level";
        public const string NCA_TRAY_NO_ACTION = "No action requested.";
        public const string NCA_TRAY_NO_CLIENT = "Failed to communicate with the client or reach ready state, aborting";
        public const string NCA_TRAY_NOT_NOW = "Not Now";
        public const string NCA_TRAY_OKAY = "okay";
        public const string NCA_TRAY_OPEN_PORTAL = "Open Portal";
        public const string NCA_TRAY_PAYMENT_REQUIRED = "A NetCloud Exchange user license is unavailable.";
        public const string NCA_TRAY_REFRESH_TOKENS = "Refreshing authentication tokens...";
        public const string NCA_TRAY_REPAIRING_RECONNECT = "Attempting to reconnect to Service Gateway...";
        public const string NCA_TRAY_RESILIENCE_HARD_ALERT = "Auth service continues to be unreachable. Re-authentication may be required.";
        public const string NCA_TRAY_RESILIENCE_SOFT_ALERT = "Auth service unreachable. Recovering automatically.";
        public const string NCA_TRAY_RESILIENCE_STATE = "Auth Service Unreachable";
        public const string NCA_TRAY_SERVER_ERROR = "Server Error";
        public const string NCA_TRAY_SERVICE_GATEWAY_ERROR = "Service Gateway Error";
        public const string NCA_TRAY_STATUS_FAIL = "Failed to retrieve the client status!";
        public const string NCA_TRAY_STATUS_FT_BY_USER = "by user";
        public const string NCA_TRAY_STATUS_FT_DISABLED = "disabled";
        public const string NCA_TRAY_STATUS_FT_ENABLED = "enabled";
        public const string NCA_TRAY_STATUS_FT_LOCALLY = "locally";
        public const string NCA_TRAY_STATUS_FT_UNKNOWN = "unknown";
        public const string NCA_TRAY_STATUS_GATEWAY = "Client State:";
        public const string NCA_TRAY_STATUS_ID = "Client ID:";
        public const string NCA_TRAY_STATUS_LOGGED_IN = "Logged in:";
        public const string NCA_TRAY_STATUS_TITLE = "Client status:";
        public const string NCA_TRAY_STATUS_TUNNEL = "Connection State:";
        public const string NCA_TRAY_STATUS_UNKNOWN = "Unknown";
        public const string NCA_TRAY_SUBMIT = "Submit";
        /// <summary>
        /// This is a fixed lead-in phrase that ends without punctuation. The entered text is
        /// expected to follow it.
        /// </summary>
        public const string NCA_TRAY_TEST_INPUT = "You have entered the text";
        public const string NCA_TRAY_TRY_AGAIN = "Please try again.";
        public const string NCA_TRAY_TROUBLESHOOTING_TITLE = "Troubleshooting";
        public const string NCA_TRAY_UPDATE_AVAILABLE = "Update Available";
        public const string NCA_TRAY_UPDATE_CLICK = "Click to download.";
        public const string NCA_TRAY_UPDATE_MESSAGE = "A newer NCX Client is available for download!";
        /// <summary>
        /// This usage text names nccli, while TRAY_MESSAGE_USAGE names a different program. Each
        /// belongs to its own command-line front end.
        /// </summary>
        public const string NCA_TRAY_USAGE = "Usage: nccli";
        public const string NCA_TRAY_VERSION_TITLE = "NetCloud Exchange Client";
        public const string NCA_TRAY_ZTNA_ID = "Zero Trust Network Identifier";
        public const string NCA_TRAY_ZTNA_ID_INVALID = "The Zero Trust Network Identifier entered is invalid. Please check the entry and try again.";

        #endregion

        #region constants for ncahelper service

        /// <summary>
        /// This helper service follows the same five-field registration layout as the pGateway and
        /// pNCA groups above.
        /// </summary>
        public const string NCAHELPER_SERVICE_NAME = "ncahelper";
        public const string NCAHELPER_SERVICE_DISPLAY_NAME = "Nordaria NetCloud Exchange Service Helper";
        public const string NCAHELPER_SERVICE_DESCRIPTION = "Nordaria NetCloud Exchange provides extended networking capabilities.";
        public const string NCAHELPER_SERVICE_LOG = "ncahelper.log";
        public const string NCAHELPER_SERVICE_LOADORDERGROUP = "NetworkProvider";

        #endregion

        #region key strings for the NCA config file

        /// <summary>
        /// environment and listeningport repeat the texts of CONFIG_TAG_ENVIRONMENT and
        /// CONFIG_TAG_LISTENING_PORT. The NCA config file and the client config file use matching
        /// key spellings for these two.
        /// </summary>
        public const string NCA_CONFIG_TAG_ENVIRONMENT = "environment";
        public const string NCA_CONFIG_TAG_LISTENING_PORT = "listeningport";
        public const string NCA_CONFIG_TAG_CURRENT_STATE = "current_state";
        public const string NCA_CONFIG_TAG_START_STATE = "start_state";

        /// <summary>
        /// ao and ncx are short tag texts used as they stand. Their content is not defined here.
        /// </summary>
        public const string NCA_CONFIG_TAG_AO = "ao";
        public const string NCA_CONFIG_TAG_NCX = "ncx";

        public const string NCA_CONFIG_TAG_AUTH_HOST = "auth_host";
        public const string NCA_CONFIG_TAG_NCXSG_IP = "ncxsg_ip";
        public const string NCA_CONFIG_TAG_PUB_KEY = "pub_key";
        public const string NCA_CONFIG_TAG_SPLIT_ROUTES = "split_routes";
        public const string NCA_CONFIG_TAG_ORIGIN = "origin";
        public const string NCA_CONFIG_TAG_TOKENS = "tokens";
        public const string NCA_CONFIG_TAG_CONFIG = "config";
        public const string NCA_CONFIG_TAG_LOG_LEVEL = "loglevel";

        /// <summary>
        /// These three token key names are all snake_case. They are distinct from the camelCase
        /// authenticationToken and activeToken tags in the client configuration group.
        /// </summary>
        public const string NCA_CONFIG_TAG_ACCESS_TOKEN = "access_token";
        public const string NCA_CONFIG_TAG_REFRESH_TOKEN = "refresh_token";
        public const string NCA_CONFIG_TAG_NCX_TOKEN = "ncx_token";

        /// <summary>
        /// Each of the four endpoint keys ends in _endpoint. As with other shared suffixes in this
        /// class, a suffix match alone does not tell them apart.
        /// </summary>
        public const string NCA_CONFIG_TAG_AUTH_ENDPOINT = "auth_endpoint";
        public const string NCA_CONFIG_TAG_TOKEN_ENDPOINT = "token_endpoint";
        public const string NCA_CONFIG_TAG_CONFIG_ENDPOINT = "config_endpoint";
        public const string NCA_CONFIG_TAG_LOGOUT_ENDPOINT = "logout_endpoint";

        /// <summary>
        /// This key is mixed case and ends in a capital N. An exact, case-sensitive comparison has
        /// to match that spelling.
        /// </summary>
        public const string NCA_CONFIG_TAG_REQUIRE_WEBAUTHN = "RequireWebAuthN";

        #endregion

        #region key strings for the NCA Tray commands

        /// <summary>
        /// close has the same text as AUTOMATION_TEST_CLOSE. A single switch that used both as case
        /// labels would not compile, because they are equal constants.
        /// </summary>
        public const string TRAY_COMMAND_CLOSE = "close";
        public const string TRAY_COMMAND_GET_CONFIG = "get_config";
        public const string TRAY_COMMAND_GET_CONFIG_ON_WAKE = "get_config_on_wake";
        public const string TRAY_COMMAND_DISCONNECTED = "disconnected";
        public const string TRAY_COMMAND_CONNECTED = "connected";
        /// <summary>
        /// This is the same text as NCA_CONFIG_TAG_NCXSG_IP. The tray command and the config tag
        /// are spelled identically.
        /// </summary>
        public const string TRAY_COMMAND_CONNECTED_IP = "ncxsg_ip";
        public const string TRAY_COMMAND_SUSPENDED = "suspended";
        public const string TRAY_COMMAND_DRIVER_ERROR = "driver_error";
        public const string TRAY_COMMAND_REPAIRING = "repairing";
        public const string TRAY_COMMAND_DIAGNOSTICS = "diagnostics";
        public const string TRAY_COMMAND_NCSXG_UNREACHABLE_ERROR = "ncsxg_unreachable";
        public const string TRAY_COMMAND_EXPORT_COMPLETE = "export_complete";
        public const string TRAY_COMMAND_CLEARLOGS_COMPLETE = "clear_logs_complete";
        public const string TRAY_COMMAND_OSQUERY_RESPONSE = "osquery_response";

        #endregion

        #region key strings for the client state

        /// <summary>
        /// Each internal state code in this group has a display text of the same suffix in the
        /// TRAY_STATE_UI_* group. For example, TRAY_STATE_IDLED "IDLED" pairs with
        /// TRAY_STATE_UI_IDLED "Disconnected". Only Invalid is mixed case here; the other codes are
        /// upper case.
        /// </summary>
        public const string TRAY_STATE_INVALID = "Invalid";
        public const string TRAY_STATE_STANDBY = "STANDBY";
        public const string TRAY_STATE_INACTIVE = "INACTIVE";
        public const string TRAY_STATE_ACTIVE = "ACTIVE";
        public const string TRAY_STATE_REPAIRING = "REPAIRING";
        public const string TRAY_STATE_IDLED = "IDLED";
        public const string TRAY_STATE_AWAITING_CONFIG = "AWAITING_CONFIG";
        public const string TRAY_STATE_SUSPENDED = "SUSPENDED";
        public const string TRAY_STATE_TERMINATED = "TERMINATED";

        /// <summary>
        /// The display texts follow the same order as the codes above. Invalid is the only entry
        /// whose display text equals its code.
        /// </summary>
        public const string TRAY_STATE_UI_INVALID = "Invalid";
        public const string TRAY_STATE_UI_STANDBY = "Logged Out";
        public const string TRAY_STATE_UI_INACTIVE = "Initializing...";
        public const string TRAY_STATE_UI_ACTIVE = "Connected";
        public const string TRAY_STATE_UI_REPAIRING = "Repairing...";
        public const string TRAY_STATE_UI_IDLED = "Disconnected";
        public const string TRAY_STATE_UI_AWAITING_CONFIG = "Configuration Requested";
        public const string TRAY_STATE_UI_SUSPENDED = "Suspended";
        public const string TRAY_STATE_UI_TERMINATED = "Terminated";

        #endregion

        #region Crash handler

        public const string CRASH_HANDLER_LX_CORE_FOLDER = "/var/lib/systemd/coredump";
        /// <summary>
        /// The Windows core folder is a relative name. The Linux folder above is absolute, so only
        /// the Windows location depends on the directory it is joined to.
        /// </summary>
        public const string CRASH_HANDLER_WIN_CORE_FOLDER = "cores";
        public const string CRASH_HANDLER_BASE_CORE_NAME = "pnca";  // needs to be lower case because it uses it for the filename which linux forces to be lower case
        #endregion
        #region Navl Constants copied from navl.h on 2015-06-29
        public const string NAVL_VERSION = "navl-4.3.1.47";  // no more changes for us to take, they are not including this with the 3.8.0 release

        /// <summary>
        /// These are dotted attribute paths. HTTP_REQ_HEADER_HOST extends HTTP_REQ_HEADER with
        /// ".host", so a prefix match on the header path would also catch the host attribute.
        /// </summary>
        public const string NAVL_ATTR_HTTP_REQ_HEADER = "http.request.header";
        public const string NAVL_ATTR_HTTP_REQ_URL = "http.request.url";
        public const string NAVL_ATTR_HTTP_REQ_URI = "http.request.uri";
        public const string NAVL_ATTR_HTTP_REQ_HEADER_HOST = "http.request.header.host";
        public const string NAVL_ATTR_HTTP_REQ_USER_AGENT = "http.request.header.user-agent";
        public const string NAVL_ATTR_HTTP_RESP_HEADER_CONT_ENC = "http.response.header.content-encoding";

        #endregion

        #region key strings for the tunnel configuration store

        public const string TUNNEL_CONFIG_STORE_FILENAME = "tunnel-store.txt";

        #endregion

        #region key strings for the CIP section of the ini files

        /// <summary>
        /// cip is read as a section with its own server, port and certificate keys.
        /// </summary>
        public const string CIP_SECTION = "cip";
        public const string CIP_SERVER = "server";
        public const string CIP_SERVER_PORT = "server_port";
        public const string CIP_TRUSTED_CERTS = "trusted_certs";

        #endregion

        #region key strings for the SSQ section of the ini files

        /// <summary>
        /// The SSQ keys are read within the ssq section. The section name equals the tail of
        /// FEATURE_SSQ's flag name, but the two are separate entries.
        /// </summary>
        public const string SSQ_SECTION = "ssq";
        public const string SSQ_CLOUDFRONT_CERTIFICATE = "cloudfront_certificate";
        public const string SSQ_AMQP_URL = "amqp_url";
        public const string SSQ_AMQP_EXCHANGE_FLOW_POLICY = "amqp_exchange_flow_policy";
        public const string SSQ_AMQP_EXCHANGE_NAT = "amqp_exchange_nat";
        public const string SSQ_AMQP_EXCHANGE_SYSTEM_PARAMETERS = "amqp_exchange_system_parameters";
        /// <summary>
        /// The base URL and its authentication token are separate keys. Both are needed to reach
        /// the data endpoint described by this pair.
        /// </summary>
        public const string SSQ_DATA_ENDPOINT_BASE_URL = "data_endpoint_base_url";
        public const string SSQ_DATA_ENDPOINT_AUTHENTICATION_TOKEN = "data_endpoint_authentication_token";
        public const string SSQ_INITIAL_REQUEST_TIMEOUT = "initial_request_timeout";
        public const string SSQ_POLL_INTERVAL = "poll_interval";
        public const string SSQ_POLL_MOD = "poll_mod";

        #endregion

        #region strings for automation tests

        /// <summary>
        /// These automation words are lower case, and some are hyphenated (select-network,
        /// tray-status, full-tunnel). Matching is exact, so "select_network" would not match.
        /// </summary>
        public const string AUTOMATION_TEST_SELECT_NETWORK = "select-network";
        public const string AUTOMATION_TEST_TRAY_STATUS = "tray-status";
        public const string AUTOMATION_TEST_CLOSE = "close";
        public const string AUTOMATION_TEST_ABOUT = "about";
        public const string AUTOMATION_TEST_CONTACT = "contact";
        public const string AUTOMATION_TEST_SUPPORT = "support";
        public const string AUTOMATION_TEST_UPGRADE = "upgrade";
        public const string AUTOMATION_TEST_CHANGE = "change";
        public const string AUTOMATION_TEST_LOGIN = "login";
        public const string AUTOMATION_TEST_DISCONNECT = "disconnect";
        public const string AUTOMATION_TEST_CONNECT = "connect";
        public const string AUTOMATION_TEST_LOGOUT = "logout";
        public const string AUTOMATION_TEST_MENU = "menu";
        public const string AUTOMATION_TEST_FULL_TUNNEL = "full-tunnel";
        public const string AUTOMATION_TEST_ENABLE = "enable";
        public const string AUTOMATION_TEST_DISABLE = "disable";
        public const string AUTOMATION_TEST_STATUS = "status";
        public const string AUTOMATION_TEST_TOKEN = "token";

        #endregion

        #region key strings for the tunnel server Health Check interface ("Ptunlistener")

        /// <summary>
        /// The section name equals TUNNEL_SERVER_DAEMON_LISTENER. Its two keys name separate
        /// request and response URLs.
        /// </summary>
        public const string PTUNLISTENER_SECTION = "ptunlistener";
        public const string PTUNLISTENER_ZMQ_REQ_URL = "zmq_req_url";
        public const string PTUNLISTENER_ZMQ_RESP_URL = "zmq_resp_url";
        #endregion

        #region key strings for the graylog2  

        // values
        public const string GRAYLOG2_KEY_ENV = "ENV";
        /// <summary>
        /// These short value keys are used as they stand. Their texts are all upper case, like the
        /// domain keys further down.
        /// </summary>
        public const string GRAYLOG2_KEY_UE = "UE";
        public const string GRAYLOG2_KEY_GWID = "GW";
        public const string GRAYLOG2_KEY_TST = "TST";
        public const string GRAYLOG2_KEY_TS = "TS";

        // graylog2 protocol keys
        public const string GRAYLOG2_KEY_HOSTNAME = "hostname";
        public const string GRAYLOG2_KEY_CLIENT_VERSION = "client_version";
        public const string GRAYLOG2_KEY_TS_VERSION = "tunnel_server_version";
        public const string GRAYLOG2_KEY_VERSION = "version";
        /// <summary>
        /// This is a fixed value written under GRAYLOG2_KEY_VERSION, not a key. It stays the same
        /// regardless of the client or tunnel server version keys above.
        /// </summary>
        public const string GRAYLOG2_VALUE_VERSION = "1.0";
        public const string GRAYLOG2_KEY_LEVEL = "level";
        public const string GRAYLOG2_KEY_TIMESTAMP = "timestamp";
        public const string GRAYLOG2_KEY_HOST = "host";
        public const string GRAYLOG2_KEY_FACILITY = "facility";
        public const string GRAYLOG2_KEY_SHORT_MESSAGE = "short_message";
        public const string GRAYLOG2_KEY_FULL_MESSAGE = "full_message";
        public const string GRAYLOG2_KEY_LINE = "line";
        public const string GRAYLOG2_KEY_FILE = "file";
        /// <summary>
        /// This is the only key in the protocol group that starts with an underscore. In the GELF
        /// message format, fields beyond the fixed set are marked by that prefix.
        /// </summary>
        public const string GRAYLOG2_KEY_THREAD = "_thread";
        public const string GRAYLOG2_KEY_GWSTATE = "gwstate";

        // domain keys
        public const string GRAYLOG2_KEY_CALLER_OPID = "CALLER_OPID";
        public const string GRAYLOG2_KEY_OPID = "OPID";
        public const string GRAYLOG2_KEY_TSM_MSGID = "TSM_MSGID";
        public const string GRAYLOG2_KEY_AK = "AK";
        public const string GRAYLOG2_KEY_NETID = "NID";
        public const string GRAYLOG2_KEY_AG = "AG";
        public const string GRAYLOG2_KEY_CN = "CN";
        public const string GRAYLOG2_KEY_CNN = "CNN";
        public const string GRAYLOG2_KEY_EDN = "EDN";
        public const string GRAYLOG2_KEY_EPN = "EPN";
        public const string GRAYLOG2_KEY_ER = "ER";
        public const string GRAYLOG2_KEY_GWS = "GWS";
        public const string GRAYLOG2_KEY_GWSV = "GWSV";
        public const string GRAYLOG2_KEY_IP = "IP";
        public const string GRAYLOG2_KEY_IP6 = "IP6";
        public const string GRAYLOG2_KEY_LAN = "LAN";
        public const string GRAYLOG2_KEY_MAC = "MAC";
        public const string GRAYLOG2_KEY_MCF = "MCF";
        public const string GRAYLOG2_KEY_NAK = "NAK";
        public const string GRAYLOG2_KEY_PORT = "PORT";
        public const string GRAYLOG2_KEY_PROUT = "PROUT";
        public const string GRAYLOG2_KEY_PTUN = "PTUN";
        public const string GRAYLOG2_KEY_RADD = "RADD";
        public const string GRAYLOG2_KEY_RPS = "RPS";
        public const string GRAYLOG2_KEY_RQS = "RQS";
        public const string GRAYLOG2_KEY_SROUT = "SROUT";
        public const string GRAYLOG2_KEY_TSDR = "TSDR";
        public const string GRAYLOG2_KEY_TSPR = "TSPR";
        public const string GRAYLOG2_KEY_TSS = "TSS";
        public const string GRAYLOG2_KEY_TSTS = "TSTS";
        public const string GRAYLOG2_KEY_V4F = "V4F";
        public const string GRAYLOG2_KEY_V6F = "V6F";
        #endregion

        #region key strings for IHttpClient

        /// <summary>
        /// The three HTTP client options are snake_case or single-word lower-case texts, passed by
        /// name.
        /// </summary>
        public const string IHTTPCLIENT_OPTION_FOLLOW_REDIRECTS = "follow_redirects";
        public const string IHTTPCLIENT_OPTION_GZIP_ENCODING = "gzip_encoding";
        public const string IHTTPCLIENT_OPTION_AUTHORIZATION = "authorization";

        #endregion 

        #region additional key strings using elsewhere

        /// <summary>
        /// PROD and STAGING are upper-case environment values. They are distinct from the
        /// lower-case key CONFIG_TAG_ENVIRONMENT under which such a value would be stored.
        /// </summary>
        public const string DEFAULT_ENVIRONMENT_PROD = "PROD";
        public const string DEFAULT_ENVIRONMENT_STAGING = "STAGING";
        /// <summary>
        /// The three direct-connection values are upper case. Code that reads one should expect
        /// exactly one of UNKNOWN, DCA_YES or DCA_NO.
        /// </summary>
        public const string DIRECT_CONNECTION_ALLOWED_UNKNOWN = "UNKNOWN";
        public const string DIRECT_CONNECTION_ALLOWED_DCA_YES = "DCA_YES";
        public const string DIRECT_CONNECTION_ALLOWED_DCA_NO  = "DCA_NO";
        #endregion

        #region key strings for performance settings

        /// <summary>
        /// The performance keys are all lower case with no separators. A camelCase spelling such as
        /// maxPacketsToReadTcp would not match under case-sensitive lookup.
        /// </summary>
        public const string PERFORMANCE_MAX_PACKETS_TO_READ_TCP = "maxpacketstoreadtcp";
        public const string PERFORMANCE_MAX_PACKETS_TO_READ_UDP = "maxpacketstoreadudp";
        public const string PERFORMANCE_FORCE_ALL_UDP = "forceudptunnel";
        public const string PERFORMANCE_UDP_BUFFER_SIZE = "udpbuffersize";
        public const string PERFORMANCE_ENABLE_TPD_WRITE_QUEUING = "enabletpdwritequeuing";
        public const string PERFORMANCE_MAX_CONCURRENT_READS = "maxconcurrentreads";
        public const string PERFORMANCE_MAX_CONCURRENT_WRITES = "maxconcurrentwrites";

        #endregion
    
        #region key strings for the config store
        /// <summary>
        /// The next three paths nest under this overlay root. For example, FORWARDING_NETWORKS_ROOT
        /// is this root followed by "/networks".
        /// </summary>
        public const string CONFIG_STORE_OVERLAY_CONFIG_ROOT = "/config/overlay";
        public const string CONFIG_STORE_FORWARDING_NETWORKS_ROOT = "/config/overlay/networks";
        public const string CONFIG_STORE_MASTER_CONTROLLER = "/config/overlay/client/mastercontroller";
        public const string CONFIG_STORE_API_KEY = "/config/overlay/client/auth_key";
        /// <summary>
        /// This path is rooted under /status rather than /config, like ECM_CLIENT_ID and
        /// GPS_LASTPOS. It holds status values rather than settings.
        /// </summary>
        public const string CONFIG_STORE_CLIENT_STATUS_ROOT = "/status/overlay/pgateway";
        public const string CONFIG_STORE_ECM_CLIENT_ID = "/status/ecm/client_id";
        public const string CONFIG_STORE_GPS_LASTPOS = "/status/gps/lastpos";
        public const string CONFIG_STORE_WAN_DEVICES = "/status/wan/devices";
        public const string CONFIG_STORE_WAN_EVENTS = "/device/wan/connection/primary";
        public const string CONFIG_STORE_ISVC_EVENTS = "/device/wan/internalSvc/any";
        public const string CONFIG_STORE_USE_LAN_GW = "/config/system/internal_svcs/use_route";
        public const string CONFIG_STORE_ISVC_RUNNING = "/status/system/internal_svcs/running";
        public const string CONFIG_STORE_SYSTEM_ID = "/config/system/system_id";
        /// <summary>
        /// This path ends with a slash, unlike the other store paths here. Appending
        /// CONFIG_STORE_CONFIG_OVERLAY_SYSTEM_ID_KEY gives "/config/overlay/conf/system_id" with no
        /// doubled or missing separator.
        /// </summary>
        public const string CONFIG_STORE_OVERLAY_SYSTEM_ID = "/config/overlay/conf/";
        /// <summary>
        /// From here down to CONFIG_STORE_LONGITUDE the values are leaf field names, not paths.
        /// They are used below one of the roots above.
        /// </summary>
        public const string CONFIG_STORE_STATE = "state";
        public const string CONFIG_STORE_SUB_STATE = "sub_state";
        public const string CONFIG_STORE_VERSION = "version";
        public const string CONFIG_STORE_GATEWAY_ID = "gateway_id";
        public const string CONFIG_STORE_IPV4_ADDRESS = "ipv4_address";
        public const string CONFIG_STORE_IPV6_ADDRESS = "ipv6_address";
        public const string CONFIG_STORE_VIRTUAL_INTERFACE_NAME = "virtual_interface_name";
        public const string CONFIG_STORE_RX_BYTES = "rx_bytes";
        public const string CONFIG_STORE_RX_PKTS = "rx_pkts";
        public const string CONFIG_STORE_TX_BYTES = "tx_bytes";
        public const string CONFIG_STORE_TX_PKTS = "tx_pkts";
        public const string CONFIG_STORE_PID = "pid";
        public const string CONFIG_STORE_VIRTUAL_INT = "virtual_interface";
        public const string CONFIG_STORE_TUNNEL_INT = "tunnel_interface";
        public const string CONFIG_STORE_STATS = "statistics";
        public const string CONFIG_STORE_LAST_STATUS = "last_status";
        /// <summary>
        /// The four last-status field names sit under CONFIG_STORE_LAST_STATUS. code, httpcode and
        /// netcode are separate fields.
        /// </summary>
        public const string CONFIG_STORE_LAST_STATUS_CODE = "code";
        public const string CONFIG_STORE_LAST_STATUS_HTTPCODE = "httpcode";
        public const string CONFIG_STORE_LAST_STATUS_NETCODE = "netcode";
        public const string CONFIG_STORE_LAST_STATUS_MESSAGE = "message";
        public const string CONFIG_STORE_NONE = "none";
        public const string CONFIG_STORE_ELAPSED_SECONDS = "elapsed_seconds";
        public const string CONFIG_STORE_NETWORK_ID = "network_id";
        public const string CONFIG_STORE_LATITUDE = "latitude";
        public const string CONFIG_STORE_LONGITUDE = "longitude";
        /// <summary>
        /// This is a pattern with a leading wildcard segment, not a literal path. It addresses the
        /// info.uid field under each entry rather than one fixed key.
        /// </summary>
        public const string CONFIG_STORE_WAN_UID = "*.info.uid";
        public const string CONFIG_STORE_CONFIG_OVERLAY_CLIENT_KEY = "client";
        /// <summary>
        /// auth_key equals the last segment of CONFIG_STORE_API_KEY, and system_id equals the last
        /// segment of CONFIG_STORE_SYSTEM_ID. Those leaf names therefore line up with the full
        /// paths above.
        /// </summary>
        public const string CONFIG_STORE_CONFIG_OVERLAY_AUTH_KEY = "auth_key";
        public const string CONFIG_STORE_CONFIG_OVERLAY_SYSTEM_ID_KEY = "system_id";
        #endregion

        #region Authentication Contexts
        /// <summary>
        /// These are the values stored under CONFIG_TAG_AUTH_CONTEXT. The two user contexts share
        /// the "user_" prefix.
        /// </summary>
        public const string AUTH_CONTEXT_MACHINE = "machine";
        public const string AUTH_CONTEXT_USER_STANDARD = "user_standard";
        public const string AUTH_CONTEXT_USER_SSO = "user_sso";
        #endregion

        #region strings for the logging rules
        /// <summary>
        /// regex and default are rule-kind names. default also equals CONFIG_TAG_DEFAULTNETWORK and
        /// ROUTEMGR_MAC_GET_DEFAULT_VALUE by value.
        /// </summary>
        public const string LOGRULE_REGEX = "regex";
        public const string LOGRULE_DEFAULT = "default";

        /// <summary>
        /// This is a fixed log text ending in an ellipsis. A rule matching it exactly must include
        /// the three dots.
        /// </summary>
        public const string LOGRULE_GATEWAY_TERMINATED = "Terminating...";
        #endregion

        #region Key strings and constant for iOS communication
        /// <summary>
        /// The three data keys are upper-case snake form. IOS_UI_NETWORK_LIST_UPDATED is PascalCase
        /// and names an update notice rather than a data field.
        /// </summary>
        public const string IOS_UI_AVAILABLE_NETWORK_NAME_KEY = "AVAILABLE_NETWORK_NAME";
        public const string IOS_UI_IS_CONNECTED_KEY = "IS_CONNECTED";
        public const string IOS_UI_NETWORK_ID_KEY = "NETWORK_ID";
        public const string IOS_UI_NETWORK_LIST_UPDATED = "NetworkListUpdated";
        #endregion
    }
}
