/*
 * Pairs a thermostat: mode and fan mode (by the names it lists) and the heat, cool and auto set
 * points as actions that call the thermostat's own commands, with its modes, temperatures and
 * humidity as live values.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Wraps one thermostat as a paired entity. The constructor registers its actions once,
    /// updateDevice swaps in a newer device object, and Update copies that object's readings into
    /// live values. Every action and Update reach the thermostat through getHVAC when they run, so
    /// after updateDevice they act on the replacement without registering anything again.
    /// </summary>
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        private CPLLCHVACDevice _hvac;

        private CPLLCHVACDevice getHVAC()
        {
            return _hvac;
        }

        private void setHVAC(CPLLCHVACDevice b)
        {
            _hvac = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setHVAC(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedHVAC);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Thermostat;
#pragma warning restore CS0618
            Settings.ui = "Thermostat";
            Settings.hasActions = true;

            // Mode and fan mode texts go to the thermostat as given; the names it accepts are the
            // ones Update publishes as modes and fanModes.
            addAction("mode", v => getHVAC().sendModeCommand(v));
            addAction("fanMode", v => getHVAC().sendFanCommand(v));
            // Set points pass through number(v) with no percent scaling, unlike the position and
            // level actions of the other paired types.
            addAction("heat", v => getHVAC().setHeatTemp(number(v)));
            addAction("cool", v => getHVAC().setCoolTemp(number(v)));
            addAction("auto", v => getHVAC().setAutoTemp(number(v)));
        }

        public override string ToString()
        {
            return "Thermostat:" + getHVAC().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getHVAC().Name + "::" + sFinishing);
            // The cast throws InvalidCastException if a device of another type is passed, and the
            // old object stays in use.
            setHVAC((CPLLCHVACDevice)device);
        }

        public override void Update()
        {
            CPLLCHVACDevice hvac = getHVAC();
            liveValues.setLive("online", hvac.isAvailable);
            liveValues.setLive("mode", hvac.currentMode);
            // Joins the keys of modes with "|", so keys off, heat and cool give "off|heat|cool",
            // in the order the keys enumerate.
            liveValues.setLive("modes", string.Join("|", hvac.modes.Keys));
            liveValues.setLive("fanMode", hvac.currentFanMode);
            liveValues.setLive("fanModes", string.Join("|", hvac.fanModes.Keys));
            liveValues.setLive("heat", hvac.heat.value);
            liveValues.setLive("cool", hvac.cool.value);
            liveValues.setLive("auto", hvac.auto.value);
            // Temperature and humidity are not written at all unless the thermostat reports having
            // them.
            if (hvac.hasCurrentTemp)
            {
                liveValues.setLive("temperature", hvac.currentTemp);
            }
            if (hvac.hasHumidity)
            {
                liveValues.setLive("humidity", hvac.humidity);
            }
        }
    }
}
