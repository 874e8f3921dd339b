/*
 * Pairs a light: on and off, and where the light has them level (percent), hue (degrees),
 * saturation (percent), RGB ("r,g,b") and colour temperature (kelvin) as actions that call the
 * light's own commands, with its state as live values.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Wraps one light as a paired entity. The constructor picks the shown kind and registers only
    /// the actions the light's flags allow, updateDevice swaps in a newer device object, and Update
    /// publishes the matching readings. Actions and Update reach the light through getLight when
    /// they run, so they follow any replacement.
    /// </summary>
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLightDevice _light;

        private SOLNOTECLightDevice getLight()
        {
            return _light;
        }

        private void setLight(SOLNOTECLightDevice b)
        {
            _light = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setLight(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedLight);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Light;
#pragma warning restore CS0618
            // Colour takes precedence: a light that is both colour and dimmable shows as
            // ColorLight, yet its level action is still added below.
            Settings.ui = device.isColor ? "ColorLight" : device.isDimmable ? "Dimmer" : "Light";
            Settings.hasActions = true;

            addAction("on", v => getLight().setOn());
            addAction("off", v => getLight().setOff());
            if (device.isDimmable)
            {
                // The fraction is stored on the device before setI is called, so setI sees the new
                // value; 40 gives I = 0.4.
                addAction("level", v => { getLight().I = number(v) / 100d; getLight().setI(); });
            }
            if (device.isColor)
            {
                // Hue arrives in degrees and is stored as a fraction of a turn; 180 gives H = 0.5.
                // Saturation works the same way with 100, so 25 gives S = 0.25.
                addAction("hue", v => { getLight().H = number(v) / 360d; getLight().setH(); });
                addAction("saturation", v => { getLight().S = number(v) / 100d; getLight().setS(); });
                addAction("rgb", v =>
                {
                    // Splits on commas and casts each part to int, dropping any fraction:
                    // "255,128,0" gives R = 255, G = 128, B = 0. Fewer than three parts throw
                    // IndexOutOfRangeException before setRGB is reached; extra parts are ignored.
                    int[] rgb = v.Split(',').Select(p => (int)number(p)).ToArray();
                    getLight().R = rgb[0];
                    getLight().G = rgb[1];
                    getLight().B = rgb[2];
                    getLight().setRGB();
                });
            }
            if (device.isCCT)
            {
                // The colour temperature is cast to int, so a fractional kelvin value loses its
                // fraction.
                addAction("ct", v => { getLight().T = (int)number(v); getLight().setT(); });
            }
        }

        public override string ToString()
        {
            return "Light:" + getLight().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getLight().Name + "::" + sFinishing);
            setLight((SOLNOTECLightDevice)device);
        }

        public override void Update()
        {
            // Reads the device once, so every value below comes from the same object even if
            // updateDevice runs meanwhile.
            SOLNOTECLightDevice light = getLight();
            liveValues.setLive("online", light.isAvailable);
            liveValues.setLive("on", light.isOn);
            if (light.isDimmable)
            {
                // Scales back to percent and rounds; I = 0.376 gives 38.
                liveValues.setLive("level", Math.Round(light.I * 100));
            }
            if (light.isColor)
            {
                // H = 0.5 gives 180 degrees.
                liveValues.setLive("hue", Math.Round(light.H * 360));
                liveValues.setLive("saturation", Math.Round(light.S * 100));
            }
            if (light.isCCT)
            {
                liveValues.setLive("ct", light.T);
            }
        }
    }
}
