/*
 * The driver's name, identity and link, and the names its configuration shares: the login step
 * and the message given when the address answers but is not an openHAB server.
 */
namespace SOLNOTEC.SDK
{
    public static class SOLNOTECVersion
    {
        public const string pDeviceName = "OpenHAB";
        public const string pDeviceIdentity = "SOLNOTEC.SDK.OpenHAB";
        public const string pDriver = "https://www.openhab.org/docs/";
        public const string pLogin = "login";
        public const string pIgnore = "ignore";
        public const string pLLLIP = "No openHAB server found at this address";
    }
}
