/*
 * Holds the shared settings for a local WebSocket endpoint, helper program names and registry key
 * paths; every member is a compile-time const.
 */
namespace Genesyslab.Desktop.Modules.PeltezaCallControl
{
    public class Constants
    {        
        public const int WAIT_FOR_CONNECTION_LOOP_COUNT = 3;
        public const string WS_SERVER_URI = "ws://127.0.0.1:41087";

        public const string ALDEZA_SDK = "AldezaSDK";
        public const string HEADSETUP_PRO = "HeadSetupPro";
        public const string PELLABEX_CONNECT = "PELLABEXConnect";
        public const string EXTENSION = ".exe";
        public const string BACKSLASH = "\\";
        /// <summary>
        /// These key paths carry no hive prefix, so the caller must choose the root key to open
        /// them under.
        /// </summary>
        public const string ALDEZA_SDK_REG_PATH = @"SOFTWARE\Fenlanix Communications\Fenlanix SDK\Configs";
        public const string HEADSETUP_PRO_REG_PATH = @"SOFTWARE\Fenlanix Communications\HeadSetup Pro\Configs";
        public const string EPOSCONNECT_REG_PATH = @"SOFTWARE\PELLABEX\PELLABEX Connect\Configs";
        public const string SDK_DEST_DIR = "DestinationDir";

        public const int WEBSOCKET_PORT = 41087;
        public const string LOCALHOST_IP_ADDRESS = "127.0.0.1";
        public const string WEBSOCKET_PROTOCOL = "ws://";
        public const string COLON = ":";
    }
}
