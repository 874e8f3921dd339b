/*
 * The typed devices the driver pairs: lights, the devices that open and close (relays, locks,
 * covers, fans and sensors), media players, buttons, appliances, button lists and thermostats.
 * Each holds the state the host shows and has overridable commands; a base command does nothing,
 * because only a concrete device knows how to reach its hardware.
 */
namespace SOLNOTEC.BaseClass
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A light: on/off, intensity I, hue H and saturation S (all 0..1), colour temperature T in
    /// kelvin and R, G, B (0..255).
    /// </summary>
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public double I { get; set; }
        public double H { get; set; }
        public double S { get; set; }
        public int T { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public SOLNOTECLightMode Mode { get; set; }
        public SOLNOTECScale IScale { get; } = new SOLNOTECScale();
        public bool isDimmable { get; set; }
        public bool isColor { get; set; }
        public bool isCCT { get; set; }
        public bool hasIntRamp { get; set; }
        public bool hasCCTRamp { get; set; }
        public SOLNOTECRange cct { get; set; } = new SOLNOTECRange();

        public virtual void setOn() { }
        public virtual void setOff() { }
        public virtual void setI() { }
        public virtual void setT() { }
        public virtual void setTV() { }
        public virtual void setH() { }
        public virtual void setS() { }
        public virtual void setHSV() { }
        public virtual void setRGB() { }

        /// <summary>
        /// Sets H, S and I of a light from its R, G and B; pure red gives H 0, S 1 and I 1.
        /// </summary>
        public static void RGBtoHSV(SOLNOTECLightDevice light)
        {
            double r = light.R / 255d, g = light.G / 255d, b = light.B / 255d;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
            double h = 0d;
            if (d > 0d)
            {
                if (max == r) h = (g - b) / d;
                else if (max == g) h = (b - r) / d + 2d;
                else h = (r - g) / d + 4d;
                h = (h / 6d + 1d) % 1d;
            }
            light.H = h;
            light.S = max > 0d ? d / max : 0d;
            light.I = max;
        }
    }

    /// <summary>
    /// A device that opens and closes, with a battery where it has one.
    /// </summary>
    public class SOLNOTECMoveDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public bool hasTransition { get; set; }
        public bool isReadOnly { get; set; }
        public bool hasBatteryLevel { get; set; }
        public long batteryLevel { get; set; }

        public virtual void setOpen() { }
        public virtual void setClose() { }
    }

    /// <summary>
    /// A relay: on closes it, off opens it.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECMoveDevice
    {
        public void setOn()
        {
            setClose();
        }

        public void setOff()
        {
            setOpen();
        }
    }

    public class SOLNOTECLockDevice : SOLNOTECMoveDevice
    {
        public virtual void setLock() { }
        public virtual void setUnlock() { }
    }

    /// <summary>
    /// A cover: position and tilt are 0..1, where 1 is open.
    /// </summary>
    public class SOLNOTECCoverDevice : SOLNOTECMoveDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
        public double position { get; set; }
        public double tilt { get; set; }
        public bool hasStop { get; set; }
        public bool hasPosition { get; set; }
        public bool hasTilt { get; set; }
        public SOLNOTECScale positionScale { get; } = new SOLNOTECScale();

        public virtual void setStop() { }
        public virtual void setPosition(double value) { }
        public virtual void setTiltPosition(double value) { }
    }

    public class SOLNOTECFanDevice : SOLNOTECMoveDevice
    {
        public SOLNOTECRange speed { get; set; } = new SOLNOTECRange();
        public bool hasSetSpeed { get; set; }
        public bool hasDirection { get; set; }
        public bool hasPresets { get; set; }
        public List<string> presets { get; set; } = new List<string>();
        public string preset { get; set; } = string.Empty;

        public virtual void setFanSpeed(long value) { }
        public virtual void setFanPreset(string name) { }
    }

    /// <summary>
    /// A sensor: a binary state plus whatever readings it has.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECMoveDevice
    {
        public bool isCelsius { get; set; } = true;
        public bool hasTemperature { get; set; }
        public double temperature { get; set; }
        public bool hasHumidity { get; set; }
        public long humidity { get; set; }
        public bool hasLightLevel { get; set; }
        public long lightLevel { get; set; }
        public bool hasPressure { get; set; }
        public double pressure { get; set; }
        public string pressureUnits { get; set; } = string.Empty;
        public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
        public SOLNOTECAirQuality airQuality { get; } = new SOLNOTECAirQuality();
        public DateTime lastSeen { get; set; }
    }

    public class SOLNOTECMediaPlayerDevice : SOLNOTECBaseDevice
    {
        public bool canControl { get; set; }
        public bool hasPlay { get; set; }
        public bool hasPause { get; set; }
        public bool hasStop { get; set; }
        public bool hasNext { get; set; }
        public bool hasPrevious { get; set; }
        public DateTime lastSeen { get; set; }
        public SOLNOTECMediaPlayerState state { get; set; }
        public string title { get; set; } = string.Empty;
        public string show { get; set; } = string.Empty;
        public string album { get; set; } = string.Empty;
        public SOLNOTECMediaKind kind { get; set; }

        public virtual void setPlay() { }
        public virtual void setPause() { }
        public virtual void setStop() { }
        public virtual void setNext() { }
        public virtual void setPrevious() { }
    }

    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public virtual void setPress() { }
    }

    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }

    /// <summary>
    /// A thermostat: modes and fan modes map the names the host shows to the values the device
    /// takes; heat, cool and auto hold the set points.
    /// </summary>
    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade { get; set; } = true;
        public bool useSingleSetPoint { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public SOLNOTECRange heat { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; set; } = new SOLNOTECRange();
        public Dictionary<string, string> modes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; set; } = new Dictionary<string, string>();
        public string currentMode { get; set; } = string.Empty;
        public string currentFanMode { get; set; } = string.Empty;
        public bool isOn { get; set; }
        public bool hasCurrentTemp { get; set; }
        public double currentTemp { get; set; }
        public bool hasHumidity { get; set; }
        public double humidity { get; set; }

        public virtual void sendModeCommand(string mode) { }
        public virtual void sendFanCommand(string command) { }
        public virtual void setHeatTemp(double temp) { }
        public virtual void setCoolTemp(double temp) { }
        public virtual void setAutoTemp(double temp) { }
    }
}
