/*
 * Pairs a cover: open and close, and where the cover has them stop, position and tilt (percent,
 * 100 open) as actions that call the cover's own commands, with its state, position and tilt as
 * live values. Shades and entries are covers shown as another kind.
 */
using System;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedCover : CPLLCSDKPlatformExtension
    {
        private SOLNOTECCoverDevice _cover;
        private readonly bool _positioned;

        private SOLNOTECCoverDevice getCover()
        {
            return _cover;
        }

        private void setCover(SOLNOTECCoverDevice b)
        {
            _cover = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false)
            : this(owner, device, testing, DeviceUxCategory.Cover, "Cover", device.hasPosition)
        {
        }

        /// <param name="category">Category shown</param>
        /// <param name="ui">Kind shown</param>
        /// <param name="positioned">Takes a position</param>
        protected CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing, DeviceUxCategory category, string ui, bool positioned)
            : base(owner, device.ID)
        {
            Device = device;
            setCover(device);
            Base = this;
            Entity = this;
            _module = GetType().Name;
            _positioned = positioned;
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = category;
#pragma warning restore CS0618
            Settings.ui = ui;
            Settings.hasActions = true;

            addAction("open", v => getCover().setOpen());
            addAction("close", v => getCover().setClose());
            if (device.hasStop)
            {
                addAction("stop", v => getCover().setStop());
            }
            if (positioned)
            {
                addAction("position", v => getCover().setPosition(number(v) / 100d));
            }
            if (device.hasTilt)
            {
                addAction("tilt", v => getCover().setTiltPosition(number(v) / 100d));
            }
        }

        public override string ToString()
        {
            return Settings.ui + ":" + getCover().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getCover().Name + "::" + sFinishing);
            setCover((SOLNOTECCoverDevice)device);
        }

        public override void Update()
        {
            SOLNOTECCoverDevice cover = getCover();
            liveValues.setLive("online", cover.isAvailable);
            liveValues.setLive("state", cover.state);
            if (_positioned)
            {
                liveValues.setLive("position", Math.Round(cover.position * 100));
            }
            if (cover.hasTilt)
            {
                liveValues.setLive("tilt", Math.Round(cover.tilt * 100));
            }
        }
    }
}
