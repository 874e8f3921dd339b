/*
 * Pairs a sensor: its binary state where its kind has one, and each reading it has, as live
 * values.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Wraps one sensor as a paired entity that only publishes readings. The constructor fixes the
    /// kind of its binary state and registers no actions, updateDevice swaps in a newer device
    /// object, and Update writes each reading the current device reports having. Update reaches the
    /// sensor through getSensor, so it follows any replacement.
    /// </summary>
    public class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension
    {
        private SOLNOTECSensorDevice _sensor;
        /// <summary>
        /// Fixed at construction; it names both the shown kind and the live value that carries the
        /// binary state.
        /// </summary>
        private readonly SOLNOTECSensorKind _kind;

        private SOLNOTECSensorDevice getSensor()
        {
            return _sensor;
        }

        private void setSensor(SOLNOTECSensorDevice b)
        {
            _sensor = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        /// <param name="kind">What its binary state tells, none without one</param>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, SOLNOTECSensorKind kind) : base(owner, device.ID)
        {
            Device = device;
            setSensor(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedSensor);
            _kind = kind;
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Sensor;
#pragma warning restore CS0618
            // Any kind other than none is shown by its enum name.
            Settings.ui = kind == SOLNOTECSensorKind.none ? "Sensor" : kind.ToString();
        }

        public override string ToString()
        {
            return "Sensor:" + getSensor().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getSensor().Name + "::" + sFinishing);
            // The cast throws InvalidCastException for a device of another type, leaving the old
            // sensor in place.
            setSensor((SOLNOTECSensorDevice)device);
        }

        public override void Update()
        {
            // Reads the device once, so all readings come from the same object.
            SOLNOTECSensorDevice s = getSensor();
            liveValues.setLive("online", s.isAvailable);
            // The key is the kind's own name, so each kind puts isOn under a different key; none
            // publishes no binary state.
            if (_kind != SOLNOTECSensorKind.none) liveValues.setLive(_kind.ToString(), s.isOn);
            if (s.hasTemperature) liveValues.setLive("temperature", s.temperature);
            if (s.hasHumidity) liveValues.setLive("humidity", s.humidity);
            if (s.hasLightLevel) liveValues.setLive("lightLevel", s.lightLevel);
            // Pressure is published as text with its units after a space, so 1013 and hPa give
            // "1013 hPa"; every other reading keeps its own type.
            if (s.hasPressure) liveValues.setLive("pressure", s.pressure + " " + s.pressureUnits);
            // Power meter and air quality readings are each gated by their own has flag on those
            // sub-objects.
            if (s.powerMeter.hasPower) liveValues.setLive("power", s.powerMeter.power);
            if (s.powerMeter.hasEnergy) liveValues.setLive("energy", s.powerMeter.energy);
            if (s.powerMeter.hasVoltage) liveValues.setLive("voltage", s.powerMeter.voltage);
            if (s.powerMeter.hasAmperage) liveValues.setLive("amperage", s.powerMeter.amperage);
            if (s.airQuality.hasCarbonDioxide) liveValues.setLive("carbonDioxide", s.airQuality.carbonDioxide);
            if (s.airQuality.hasIndex) liveValues.setLive("airQuality", s.airQuality.index);
            if (s.hasBatteryLevel) liveValues.setLive("battery", s.batteryLevel);
        }
    }
}
