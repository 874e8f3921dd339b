/*
 * Turns an openHAB equipment into a fan device with on/off, stepped speed and an optional Auto
 * preset. The constructor finds the speed and switch items. It then splits the speed item's
 * options into an auto option and ordered speed steps, or, for a Dimmer, derives a percent step,
 * and sizes the speed range from the result. update() maps item states back to speed, preset and
 * isOn. The set methods choose between the switch, the Dimmer and the option keys when sending
 * commands. The device's closed state stands for on and opened for off.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// A fan derived from an openHAB equipment.
    /// </summary>
    public class OpenHABFan : SOLNOTECFanDevice, IOpenHABDevice
    {
        /// <summary>
        /// Fan preset name.
        /// </summary>
        public const string cAuto = "Auto";

        /// <summary>
        /// The option key sent for the Auto preset; it stays null when no option names auto.
        /// </summary>
        string autoOption;
        /// <summary>
        /// Percent per speed step for Dimmer speed items; it defaults to 20, which gives five
        /// steps.
        /// </summary>
        double step = 20d;
        /// <summary>
        /// Non-auto option pairs of the speed item, in their source order; speed n maps to the
        /// entry at index n - 1.
        /// </summary>
        readonly List<KeyValuePair<string, string>> presetOptions = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Creates <see cref="OpenHABFan"/> instance.
        /// </summary>
        /// <param name="owner"><see cref="SOLNOTECOpenHAB"/> object.</param>
        /// <param name="e"><see cref="OpenHABEquipment"/> object.</param>
        public OpenHABFan(SOLNOTECOpenHAB owner, OpenHABEquipment e)
        {
            this.Owner = owner;
            this.Equipment = e;

            hasTransition = false;

            OpenHABDevice.establish(this, owner, e);

            this.Speed = fanSpeed(e);
            // A point marked fan-control wins; otherwise the first Switch item is used, and the
            // switch may be null.
            this.Switch = e.Points.FirstOrDefault(x => x.isMarked("fan-control")) ?? e.point("Switch");

            // An option naming auto becomes the preset, the other options but N/A are speed steps.

            if (Speed != null && !Speed.isType("Dimmer"))
            foreach (var p in Speed.Options)
            {
                // Options keyed NaN or N/A are dropped, so they never become speed steps.
                var na = p.Key == "NaN" || string.Equals(p.Key, "N/A", StringComparison.OrdinalIgnoreCase);

                if (p.Value.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(p.Key, "auto", StringComparison.OrdinalIgnoreCase)) autoOption = p.Key;
                else if (!na) presetOptions.Add(p);
            }

            if (Speed != null && Speed.isType("Dimmer"))
            {
                // A Dimmer step outside 20 to 100 falls back to 20. A step of 25 gives max 4, and
                // 30 gives ceiling(3.33), which is also 4.
                this.step = Speed.Step >= 20d && Speed.Step <= 100d ? Speed.Step : 20d;
                this.speed = new SOLNOTECRange() { min = 1d, max = Math.Max(1d, Math.Ceiling(100d / step)), step = 1d };
            }
            else
            {
                // Option-based speeds span 1 to the number of steps; max stays 1 even when no
                // steps exist.
                this.speed = new SOLNOTECRange() { min = 1d, max = Math.Max(1, presetOptions.Count), step = 1d };
            }

            this.hasSetSpeed = Speed != null;
            this.hasDirection = false;
            this.hasPresets = autoOption != null;
            // The only preset ever offered is Auto, and it exists only when an auto option was
            // found.
            this.presets = !hasPresets ? new List<string>() : new List<string> { cAuto };

            update();

            this.isInitialized = true;
        }

        /// <inheritdoc/>
        public string DeviceId => ID;

        /// <inheritdoc/>
        public SOLNOTECOpenHAB Owner { get; private set; }

        /// <inheritdoc/>
        public OpenHABEquipment Equipment { get; private set; }

        /// <inheritdoc/>
        public SOLNOTECBaseDevice Device => this;

        /// <summary>
        /// Fan on/off item.
        /// </summary>
        public OpenHABItem Switch { get; private set; }

        /// <summary>
        /// Fan speed item, i.e. numeric percent or a preset item.
        /// </summary>
        public OpenHABItem Speed { get; private set; }

        /// <inheritdoc/>
        public override string ToString() => string.Format("name: {0}, display: {1}, isOn: {2}, speed: {3}/{4}, preset: {5}, available: {6}",
                                                            ID, Name, isOn, speed.value, speed.max, preset, isAvailable);

        /// <summary>
        /// Checks a equipment represent a fan.
        /// </summary>
        public static bool isFan(OpenHABEquipment e) =>
            e.point(new string[] { "Switch", "Dimmer", "Percent", "Number" }) != null && (e.point("Switch") != null || fanSpeed(e) != null);

        static OpenHABItem fanSpeed(OpenHABEquipment e) =>
           e.Points.FirstOrDefault(x => x.isMarked("fan-speed")) ??
           e.Points.FirstOrDefault(x => x.isType("Dimmer", "Number") && x.Dimension == string.Empty);


        /// <inheritdoc/>
        public void update()
        {
            onConsole?.Invoke("update: " + ID);

            try
            {
                OpenHABDevice.available(this, Owner);

                var preset = Speed?.State;

                // The preset reads Auto only while the speed item's state equals the auto option
                // key.
                this.preset = preset != null && preset == autoOption ? cAuto : String.Empty;

                if (Speed != null && Speed.isType("Dimmer"))
                {
                    var p = Speed.number() ?? 0d;

                    // A Dimmer at 55 with step 20 gives 2.75, which rounds to 3. A nonzero 5
                    // rounds to 0 but is raised to 1, and the result is capped at max.
                    if (p > 0d) speed.value = Math.Max(1d, Math.Min(speed.max, Math.Round(p / step, MidpointRounding.AwayFromZero)));

                    // A switch state decides on/off when present; otherwise any nonzero Dimmer
                    // value means on.
                    isOn = Switch?.State != null ? Switch.State == "ON" : p > 0d;
                }
                else
                {
                    // The state is matched against option keys; an auto or unknown state gives -1
                    // and leaves speed.value as it was.
                    var i = presetOptions.FindIndex(x => x.Key == preset);

                    if (i >= 0) speed.value = i + 1;

                    isOn = Switch?.State != null ? Switch.State == "ON" : i >= 0 || this.preset != String.Empty;
                }

                // While off, the speed is forced to 0 whatever the item reported.
                if (!isOn) speed.value = 0d;
                state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
            }
            catch(Exception ex)
            {
                onException?.Invoke("update: " + ID, ex);
            }
        }

        /// <inheritdoc/>
        public override void setClose()
        {
            onConsole?.Invoke("setClose: " + ID);

            // Turning on prefers the switch. A Dimmer receives ON, and an option item receives its
            // last speed step.
            if (Switch != null) Owner.command(this, Switch, "ON");

            else if (Speed.isType("Dimmer")) Owner.command(this, Speed, "ON");
            else if (presetOptions.Count > 0) Owner.command(this, Speed, presetOptions[presetOptions.Count - 1].Key);
        }

        /// <inheritdoc/>
        public override void setOpen()
        {
            onConsole?.Invoke("setOpen: " + ID);

            if (Switch != null) Owner.command(this, Switch, "OFF");
            else if (Speed.isType("Dimmer")) Owner.command(this, Speed, "OFF");
            else
            {
                // Looks for an option whose label is Off, ignoring case. When none exists, the
                // default pair has a null key and no command is sent.
                var a = Speed.Options.FirstOrDefault(x => string.Equals(x.Value, "Off", StringComparison.OrdinalIgnoreCase)).Key;

                if (a != null) Owner.command(this, Speed, a);
            }
        }

        /// <inheritdoc/>
        public override void setFanSpeed(long value)
        {
            onConsole?.Invoke(string.Format("setFanSpeed: {0}, speed: {1}", ID, value));

            // Zero or a negative value turns the fan off, and a fan without a speed item is just
            // turned on.
            if (value <= 0L) setOpen();

            else if (Speed == null) setClose();
            else if (Speed.isType("Dimmer")) Owner.command(this, Speed, OpenHABDevice.number(Math.Min(100d, Math.Round(value * step))));
            else if (presetOptions.Count > 0) Owner.command(this, Speed, presetOptions[(int)Math.Min(value, presetOptions.Count) - 1].Key);

            // When a switch exists and its last state is not ON, an ON command follows a speed
            // above zero.
            if (value > 0L && Switch != null && Switch.State != "ON") Owner.command(this, Switch, "ON");
        }

        /// <inheritdoc/>
        public override void setFanPreset(string name)
        {
            onConsole?.Invoke("setFanPreset: " + ID + ", name: " + name + ".");

            // Other preset names are ignored, and so is Auto when no auto option was found.
            if (hasPresets && name == cAuto) Owner.command(this, Speed, autoOption);
        }
    }
}
