/*
 * Pairs a garage door or a gate: a cover shown as an entry.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedEntry : CPLLCSDKPairedCover
    {
        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false)
            : base(owner, device, testing, DeviceUxCategory.Entry, "Entry", device.hasPosition)
        {
        }
    }
}
