/*
 * Pairs a relay that powers an outlet: a switch shown as an outlet.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedSwitch
    {
        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device, testing, DeviceUxCategory.Outlet, "Outlet", null, null, null, null, null, false)
        {
        }
    }
}
