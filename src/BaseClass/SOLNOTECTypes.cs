/*
 * Small value types of the device model: a range with a current value, a scale between the 0..1
 * values the driver keeps and a device's own numbers, the power meter and air quality parts of a
 * sensor, and the enumerations the devices use.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    /// <summary>
    /// A range with a step and a current value.
    /// </summary>
    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// Maps 0..1 to deviceMin..deviceMax and back.
    /// </summary>
    public class SOLNOTECScale
    {
        public double deviceMin { get; set; }
        public double deviceMax { get; set; } = 1d;

        /// <summary>
        /// A device value as 0..1, clamped; 40 on 0..100 gives 0.4.
        /// </summary>
        public double fromDevice(double value)
        {
            if (deviceMax == deviceMin)
                return 0d;
            return Math.Min(1d, Math.Max(0d, (value - deviceMin) / (deviceMax - deviceMin)));
        }

        /// <summary>
        /// A 0..1 value as a whole device value; 0.4 on 0..100 gives 40.
        /// </summary>
        public long toDevice(double value)
        {
            return (long)Math.Round(deviceMin + Math.Min(1d, Math.Max(0d, value)) * (deviceMax - deviceMin));
        }
    }

    public class SOLNOTECPowerMeter
    {
        public bool hasPower { get; set; }
        public bool hasEnergy { get; set; }
        public bool hasVoltage { get; set; }
        public bool hasAmperage { get; set; }
        public bool canResetEnergy { get; set; }
        public double power { get; set; }
        public double energy { get; set; }
        public double voltage { get; set; }
        public double amperage { get; set; }
    }

    public class SOLNOTECAirQuality
    {
        public bool hasCarbonDioxide { get; set; }
        public bool hasIndex { get; set; }
        public long carbonDioxide { get; set; }
        public long index { get; set; }
    }

    public enum SOLNOTECLightMode { hsv, cct }

    public enum SOLNOTECMoveState { unknown, opened, closed }

    public enum SOLNOTECSwitchCat { generic, water, outlet }

    public enum SOLNOTECCoverCat { window, shutter, door, garagedoor, gate }

    public enum SOLNOTECMediaPlayerState { stopped, playing, paused }

    public enum SOLNOTECMediaKind { none, music, unknown }

    public enum SOLNOTECSensorKind { none, contactClosure, occupancy, water }

    public enum SOLNOTECWeatherSensorKind { temperature, humidity, value, wet }
}
