/*
 * Presents one piece of hub equipment as a controller light by choosing up to four of its points:
 * an on/off switch, a brightness dimmer, a colour point and a colour-temperature point. update
 * reads those points into the base light's on state, intensity, hue, saturation and temperature,
 * keeping the last non-zero intensity so that hue changes and switching back on reuse it. The
 * setter overrides turn the base light's values back into text commands sent through the owner.
 * Intensity travels on a 0 to 100 device scale, hue in degrees and saturation in percent.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
    public class OpenHABLight : SOLNOTECLightDevice, IOpenHABDevice {
        public const int defaultWarm = 2000, defaultCool = 6500;
        /// <summary>
        /// CT is assigned before Dimmer on purpose, because isBrightness excludes the CT point and would
        /// otherwise let a dimmer-typed temperature point also serve as brightness. The default
        /// 2000 to 6500 range is replaced only when the item supplies both limits and the minimum
        /// is at least 1000. update runs before isInitialized is set.
        /// </summary>
        public OpenHABLight(SOLNOTECOpenHAB owner, OpenHABEquipment e) {
            Owner = owner; Equipment = e;
            OpenHABDevice.establish(this, owner, e);
            CT = e.Points.FirstOrDefault(x => x.isType("Number", "Dimmer") && x.relates("ColorTemperature"));
            Color = e.point("Color");
            Dimmer = e.Points.FirstOrDefault(isBrightness);
            Switch = e.Points.FirstOrDefault(x => x.isType("Switch")) ?? e.point("Switch");
            IScale.deviceMin = 0; IScale.deviceMax = 100;
            isDimmable = Color != null || Dimmer != null;
            isColor = Color != null;
            isCCT = CT != null;
            hasIntRamp = false;
            hasCCTRamp = false;
            cct = new SOLNOTECRange { min = defaultWarm, max = defaultCool };
            if (CT != null && CT.isType("Number:ColorTemperature") && CT.Min.HasValue && CT.Max.HasValue && CT.Min.Value >= 1000)
                cct = new SOLNOTECRange { min = CT.Min.Value, max = CT.Max.Value };
            if (!isColor)
                Mode = SOLNOTECLightMode.cct;
            update();
            isInitialized = true;
        }
        public string DeviceId {
            get { return ID; }
        }
        public SOLNOTECOpenHAB Owner { get; private set; }
        public OpenHABEquipment Equipment { get; private set; }
        public SOLNOTECBaseDevice Device {
            get { return this; }
        }
        public OpenHABItem Switch { get; private set; }
        public OpenHABItem Dimmer { get; private set; }
        public OpenHABItem Color { get; private set; }
        public OpenHABItem CT { get; private set; }
        /// <summary>
        /// Preference order Color, then Dimmer, then Switch picks the point that carries brightness
        /// when several exist.
        /// </summary>
        OpenHABItem live() {
            return Color ?? Dimmer ?? Switch;
        }
        public override string ToString() {
            return string.Format("OpenHABLight({0}, {1}, On={2}, I={3:F}, H={4:F}, S={5:F}, T={6}, Mode={7}, Online={8})", ID, Name, isOn, I, H, S, T, Mode, isAvailable);
        }
        public static bool isLight(OpenHABEquipment e) {
            return e.point(new[] { "Switch", "Dimmer", "Color" }) != null;
        }
        /// <summary>
        /// Brightness comes from the third HSB field when the colour state parses, otherwise from
        /// the dimmer's number. A known switch state decides on/off; without one, a positive level
        /// means on, and with neither the previous isOn stays. Hue and saturation are taken only
        /// when there is no temperature value or the colour point was updated after the CT point;
        /// otherwise the temperature wins, e.g. HSB "120,50,80" gives H 0.333 and S 0.5.
        /// </summary>
        public void update() {
            onConsole?.Invoke("Updating OpenHABLight: " + ID);
            try {
                OpenHABDevice.available(this, Owner);
                var hsb = Color?.hsb();
                double? level = null;
                if (hsb != null)
                    level = hsb[2];
                else if (Dimmer != null)
                    level = Dimmer.number();
                var w = Switch?.State != null ? (bool?)(Switch.State == "ON") : level.HasValue ? (bool?)(level.Value > 0) : null;
                if (w.HasValue)
                    isOn = w.Value;
                if (level.HasValue && level.Value > 0)
                    lastOnIntensity = IScale.fromDevice(level.Value);
                else if (isOn && !isDimmable)
                    lastOnIntensity = 1;
                I = isOn ? lastOnIntensity : 0;
                var k = colorTemp();
                if (isColor && hsb != null && (!k.HasValue || Color.Date > CT.Date)) {
                    H = hsb[0] / 360;
                    S = hsb[1] / 100;
                } else if (k.HasValue)
                    T = (int)Math.Round(k.Value);
            } catch (Exception e) {
                onException?.Invoke("Updating OpenHABLight: " + ID, e);
            }
        }
        /// <summary>
        /// A dimmer-typed point is a reversed percentage of the range: 25 with 2000 to 6500 gives
        /// 6500 - 4500 × 0.25 = 5375. Other values at or below zero give null, and values under
        /// 1000 are turned into kelvin as 1,000,000 / v, so 250 becomes 4000.
        /// </summary>
        double? colorTemp() {
            onConsole?.Invoke("Color temperature: " + ID);
            var v = CT?.number();
            if (!v.HasValue)
                return null;
            if (CT.isType("Dimmer"))
                return cct.max - (cct.max - cct.min) * v.Value / 100;
            if (v.Value <= 0)
                return null;
            return v.Value < 1000 ? 1000000 / v.Value : v.Value;
        }
        /// <summary>
        /// Without a switch point the command goes to the colour or dimmer point.
        /// </summary>
        public override void setOn() {
            onConsole?.Invoke("Setting OpenHABLight on: " + ID);
            Owner.command(this, Switch ?? live(), "ON");
        }
        public override void setOff() {
            onConsole?.Invoke("Setting OpenHABLight off: " + ID);
            Owner.command(this, Switch ?? live(), "OFF");
        }
        /// <summary>
        /// Zero or less turns the light off and a non-dimmable light only switches on. Otherwise
        /// the scaled value is clamped to 1 through 100, so a tiny positive intensity still sends 1
        /// rather than 0.
        /// </summary>
        public override void setI() {
            onConsole?.Invoke(string.Format("Setting OpenHABLight intensity: {0} I={1:F}", ID, I));
            if (I <= 0)
                setOff();
            else if (!isDimmable)
                setOn();
            else
                Owner.command(this, Color ?? Dimmer, Math.Min(100L, Math.Max(1L, IScale.toDevice(I))).ToString());
        }
        /// <summary>
        /// The requested temperature is first clamped into the range, so 9000 with 2000 to 6500
        /// becomes 6500. A dimmer-typed point gets the inverse of colorTemp, for example 5375 gives
        /// 25.
        /// </summary>
        public override void setT() {
            onConsole?.Invoke(string.Format("Setting OpenHABLight color temperature: {0} T={1}", ID, T));
            if (CT == null)
                return;
            var k = Math.Min(Math.Max((double)T, cct.min), cct.max);
            if (CT.isType("Dimmer"))
                Owner.command(this, CT, (Math.Round((cct.max - k) / (cct.max - cct.min) * 100)).ToString());
            else if (CT.unit() == "K" || CT.unit() == "Kelvin")
                Owner.command(this, CT, string.Format("{0:F0} {1}", Math.Round(k), CT.unit()));
            else if (CT.Dimension == string.Empty && kelvin())
                Owner.command(this, CT, (Math.Round(1000000 / k)).ToString());
            else if (CT.Dimension != string.Empty)
                Owner.command(this, CT, (string.Format("{0:F0}", Math.Round(k))));
            else
                Owner.command(this, CT, Math.Round(k).ToString());
        }
        /// <summary>
        /// Looks at the current value, falling back to the item maximum when the state has no
        /// number.
        /// </summary>
        bool kelvin() {
            onConsole?.Invoke("Kelvin Color temperature: " + ID);
            var k = CT.number() ?? CT.Max;
            return k.HasValue && k.Value > 0 && k.Value < 1000;
        }
        /// <summary>
        /// Temperature is sent before intensity, and an intensity of zero or less skips the
        /// temperature and only turns the light off.
        /// </summary>
        public override void setTV() {
            onConsole?.Invoke(string.Format("Setting OpenHABLight color temperature: {0} T={1} I={2:F}", ID, T, I));
            if (I <= 0)
                setOff();
            else {
                setT();
                setI();
            }
        }
        public override void setH() {
            onConsole?.Invoke("Setting OpenHABLight hue: " + ID);
            setHSV(false);
        }
        public override void setS() {
            onConsole?.Invoke("Setting OpenHABLight saturation: " + ID);
            setHSV(false);
        }
        public override void setHSV() {
            onConsole?.Invoke("Setting OpenHABLight hue, saturation, and value: " + ID);
            setHSV(true);
        }
        public override void setRGB() {
            onConsole?.Invoke(string.Format("Setting OpenHABLight RGB: {0} RGB=({1},{2} {3})", ID, R, G, B));
            if (!isColor)
                return;
            RGBtoHSV(this);
            setHSV(true);
        }
        void setHSV(bool withIntensity) {
            onConsole?.Invoke(string.Format("Setting OpenHABLight HSV: {0} H={1} S={2} I={3} v={4}", ID, H, S, I, withIntensity));
            if (!isColor)
                return;
            var v = withIntensity && I > 0 ? I : lastOnIntensity;
            var h = OpenHABDevice.number(Math.Round(H * 360, 1));
            var s = OpenHABDevice.number(Math.Round(S * 100, 1));
            Owner.command(this, Color, string.Format("{0},{1},{2}", h, s, Math.Min(100L, Math.Max(1L, IScale.toDevice(v)))));
        }
        bool isBrightness(OpenHABItem x) {
            return x.isType("Dimmer") && !ReferenceEquals(x, CT);
        }

        /// <summary>
        /// Starts at 1 so a light turned on before any positive level has been seen uses full
        /// intensity.
        /// </summary>
        double lastOnIntensity = 1;
    }
}
