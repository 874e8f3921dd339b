/*
 * Pairs a fan: on, off, speed (1 to its highest step) and, where the fan has presets, preset (by
 * name) as actions that call the fan's own commands, with its state as live values.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFanDevice _fan;

        private SOLNOTECFanDevice getFan()
        {
            return _fan;
        }

        private void setFan(SOLNOTECFanDevice b)
        {
            _fan = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setFan(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedFan);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Fan;
#pragma warning restore CS0618
            Settings.ui = "Fan";
            Settings.hasActions = true;

            // A fan is on while closed.
            addAction("on", v => getFan().setClose());
            addAction("off", v => getFan().setOpen());
            if (device.hasSetSpeed)
            {
                addAction("speed", v => getFan().setFanSpeed((long)number(v)));
            }
            if (device.hasPresets)
            {
                addAction("preset", v => getFan().setFanPreset(v));
            }
        }

        public override string ToString()
        {
            return "Fan:" + getFan().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getFan().Name + "::" + sFinishing);
            setFan((SOLNOTECFanDevice)device);
        }

        public override void Update()
        {
            SOLNOTECFanDevice fan = getFan();
            liveValues.setLive("online", fan.isAvailable);
            liveValues.setLive("on", fan.isOn);
            if (fan.hasSetSpeed)
            {
                liveValues.setLive("speed", fan.speed.value);
            }
            if (fan.hasPresets)
            {
                liveValues.setLive("preset", fan.preset);
            }
        }
    }
}
