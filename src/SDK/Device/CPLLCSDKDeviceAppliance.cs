/*
 * Handles an appliance: its on state as the live value of its source, and the source's alert as
 * its event.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        private readonly SOLNOTECApplianceDevice _appliance;
        private readonly string _source;

        /// <param name="source">The function the appliance's state comes from, or empty</param>
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice appliance, string source) : base(owner, appliance)
        {
            _appliance = appliance;
            _source = string.IsNullOrEmpty(source) ? "on" : source;
        }

        public override void establishEvents()
        {
            if (getSettings().hasEvents)
            {
                owner().addEvent(_source);
            }
        }

        public override void update()
        {
            getLiveValues().setLive(_source, _appliance.isOn);
        }

        /// <summary>
        ///     Tell the host of the appliance's alert; false for an event it does not have
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke("alert " + _appliance.Name + " " + name);
            return owner().raiseEvent(name);
        }
    }
}
