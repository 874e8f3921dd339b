/*
 * Handles a relay: its on/off state, and the text and icon its settings give that state, as live
 * values, on and off actions unless the relay is read-only, and the relay's own events.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        public const string cOn = "on", cOff = "off";

        private readonly SOLNOTECRelayDevice _relay;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay) : base(owner, relay)
        {
            _relay = relay;
        }

        public override void establishActions()
        {
            if (canAct && !_relay.isReadOnly)
            {
                owner().addAction(cOn, value => _relay.setOn());
                owner().addAction(cOff, value => _relay.setOff());
            }
        }

        public override void establishEvents()
        {
            if (getSettings().hasEvents)
            {
                owner().addEvent(cOn);
                owner().addEvent(cOff);
            }
        }

        /// <summary>
        ///     On shows the closed text and icon, off the open ones, where the settings have them
        /// </summary>
        public override void update()
        {
            getLiveValues().setLive(cOn, _relay.isOn);
            string text = _relay.isOn ? getSettings().textClose : getSettings().textOpen;
            string icon = _relay.isOn ? getSettings().iconClose : getSettings().iconOpen;
            if (!string.IsNullOrEmpty(text))
            {
                getLiveValues().setLive("text", text);
            }
            if (!string.IsNullOrEmpty(icon))
            {
                getLiveValues().setLive("icon", icon);
            }
            if (_relay.hasBatteryLevel)
            {
                getLiveValues().setLive("battery", _relay.batteryLevel);
            }
        }

        /// <summary>
        ///     Tell the host of an event of the relay; false when the relay has no such event
        /// </summary>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke("deviceEvent " + _relay.Name + " " + name);
            return owner().raiseEvent(name);
        }
    }
}
