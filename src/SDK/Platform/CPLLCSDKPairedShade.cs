/*
 * Pairs a cover as a shade, native or as a plain cover, with a position where it takes one.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShade : CPLLCSDKPairedCover
    {
        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        /// <param name="native">Shown as a shade rather than a cover</param>
        /// <param name="positioned">Takes a position</param>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing, bool native, bool positioned)
            : base(owner, device, testing, native ? DeviceUxCategory.Shade : DeviceUxCategory.Cover, native ? "Shade" : "Cover", positioned)
        {
        }
    }
}
