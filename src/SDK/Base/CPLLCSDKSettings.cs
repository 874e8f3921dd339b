/*
 * How a paired device presents itself to the host: the kind of tile it is (ui), its texts, which
 * settings the installer is asked for (prompt...) with their defaults (def...), and what the device
 * can do (has...). The handler builds the device's own configuration and its actions from these.
 */
namespace SOLNOTEC.SDK.Base
{
    public class CPLLCSDKSettings
    {
        public bool isTesting;
        public bool isDevice;
        public string ui = string.Empty;
        public string coverType = string.Empty;
        public string textOpen = string.Empty;
        public string textClose = string.Empty;
        public string iconOpen = string.Empty;
        public string iconClose = string.Empty;

        public bool promptScreen;
        public bool promptClick;
        public bool promptFields;
        public bool promptPin;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptPolling;
        public bool promptIcons;

        public bool defClick = true;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
        public string defAuto = string.Empty;

        public bool hasActions;
        public bool hasEvents;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasPin;
    }
}
