/*
 * Turns an openHAB equipment into a cover device, such as a shutter, door or window, by picking
 * its actuator, switch, contact and slat items. The constructor resolves the items, derives the
 * capabilities from which items were found, and then calls update() once, so the initial state is
 * read before isInitialized is set. update() converts item states into state, position, tilt and
 * isOn. The set methods do the reverse: they turn requested positions and tilts into commands and
 * send them through the owner. Every command goes through Owner.command with this device and the
 * target item.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Linq;
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// A shutter / contact / door derived from an openHAB equipment.
    /// </summary>
    public class OpenHABCover : SOLNOTECCoverDevice, IOpenHABDevice
    {
        /// <summary>
        /// Creates <see cref="OpenHABCover"/> instance.
        /// </summary>
        public OpenHABCover(SOLNOTECOpenHAB owner, OpenHABEquipment e)
        {
            // Owner and Equipment must be assigned before update() runs, because update() reads
            // Owner.isOnline.
            this.Owner = owner;
            this.Equipment = e;

            OpenHABDevice.establish(this, owner, e);

            // WindowCovering gives shutter and Door gives door; any other class, including an
            // empty one, falls back to window.
            this.Category = e.isClass("WindowCovering") ? SOLNOTECCoverCat.shutter
                          : e.isClass("Door") ? SOLNOTECCoverCat.door : SOLNOTECCoverCat.window;

            // Markers reveal the actuator and slat items.

            this.Shutter = e.Points.FirstOrDefault(x => x.isMarked("cover-shutter", "cover-control"));
            // A plain switch is used only when no marked shutter item exists, so open and close
            // never have two targets.
            this.Switch = Shutter == null ? e.point("Switch") : null;
            this.Contact = e.point("Contact");
            this.Tilt = gate ? null
                                    : e.Points.FirstOrDefault(x => x.isMarked("cover-slat", "cover-tilt", "cover-rotation"));

            // Capabilities follow the resolved items, not just the class.

            this.hasStop = !gate && Shutter != null;
            // Stop and absolute position both require the marked shutter item; without it, open
            // and close reduce to switch ON and OFF.
            this.hasPosition = !gate && Shutter != null;
            this.hasTilt = Tilt != null;
            this.hasTransition = false;
            // The device side of the position scale is 0 to 100, the openHAB percent range that
            // both position and tilt are converted through.
            this.positionScale.deviceMin = 0d;
            this.positionScale.deviceMax = 100d;

            // Reads the current item states so the device is reported with real values before it
            // is marked initialized.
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
        /// Cover position item.
        /// </summary>
        public OpenHABItem Shutter { get; private set; }

        /// <summary>
        /// On-off item.
        /// </summary>
        public OpenHABItem Switch { get; private set; }

        /// <summary>
        /// Contact item.
        /// </summary>
        public OpenHABItem Contact { get; private set; }

        /// <summary>
        /// Slat tilt item.
        /// </summary>
        public OpenHABItem Tilt { get; private set; }

        /// <summary>
        /// True if the device moves as a whole (garage door, gate).
        /// </summary>
        bool gate => Category == SOLNOTECCoverCat.garagedoor || Category == SOLNOTECCoverCat.gate;

        /// <inheritdoc/>
        public override string ToString() => string.Format("name: {0}, display: {1}, type: {2}, state: {3}, position: {4}, tilt: {5}, available: {6}",
                                                            ID, Name, Category, state, position, tilt, isAvailable);

        /// <summary>
        /// Checks a equipment represent a cover.
        /// </summary>
        public static bool isCover(OpenHABEquipment e) => e.Points.Any(x => x.isMarked("cover-shutter", "cover-control", "cover-slat", "cover-tilt", "cover-rotation")) ||
                                                          (e.isClass("WindowCovering") || e.isClass("Door")) && e.point("Switch") != null;

        /// <inheritdoc/>
        public void update()
        {
            onConsole?.Invoke("update: " + ID);

            try
            {
                // Availability follows the owner's online flag, not any individual item.
                OpenHABDevice.available(this, Owner);

                var p = Shutter?.number();

                // The scaled shutter value is subtracted from 1, so openHAB's 100 (closed) maps to
                // the low end of position.
                if (p != null) position = 1d - positionScale.fromDevice((double)p);

                // The contact wins the state otherwise the shutter position, the switch posture is the fallback.

                if (Contact?.State != null) state = Contact.State == "OPEN" ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
                else if (p != null) state = (double)p >= 100d ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
                else if (Switch?.State != null) state = Switch.State == "ON" ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
                else state = SOLNOTECMoveState.unknown;

                // The posture wins only when no position target is driving the device (garage doors).

                if ((p == null || gate) && state == SOLNOTECMoveState.opened) position = 1d;
                if ((p == null || gate) && state == SOLNOTECMoveState.closed) position = 0d;

                var t = Tilt?.number();

                // Dimmer tilt items are inverted before scaling, so a Dimmer at 30 is treated as
                // 70; other types pass through unchanged.
                if (t != null) tilt = positionScale.fromDevice(Tilt.isType("Dimmer") ? 100d - (double)t : (double)t);
                // isOn mirrors the closed state, not the open one.
                isOn = state == SOLNOTECMoveState.closed;
            }
            catch(Exception ex)
            {
                // Any exception from item parsing is reported through onException and is not
                // rethrown, so the earlier field values remain.
                onException?.Invoke("update: " + ID, ex);
            }
        }

        /// <inheritdoc/>
        public override void setOpen()
        {
            onConsole?.Invoke("setOpen: " + ID);

            // Shutters take the openHAB rollershutter verbs UP and DOWN; switch-only covers take
            // ON for open and OFF for close.
            if (Shutter != null) Owner.command(this, Shutter, "UP");
            else Owner.command(this, Switch, "ON");
        }

        /// <inheritdoc/>
        public override void setClose()
        {
            onConsole?.Invoke("setClose: " + ID);

            if (Shutter != null) Owner.command(this, Shutter, "DOWN");
            else Owner.command(this, Switch, "OFF");
        }

        /// <inheritdoc/>
        public override void setStop()
        {
            onConsole?.Invoke(string.Format("setStop: {0}, hasStop: {1}", ID, hasStop));
            // The stop request is logged but sent only when a shutter item exists.
            if (hasStop) Owner.command(this, Shutter, "STOP");
        }

        /// <inheritdoc/>
        public override void setPosition(double value)
        {
            onConsole?.Invoke(string.Format("setPosition: {0}, value: {1}, hasPosition: {2}", ID, value, hasPosition));

            // The scaled target is subtracted from 100 to match the inverted openHAB percent, and
            // is sent as plain digits.
            if (hasPosition) Owner.command(this, Shutter, "" + (100L - positionScale.toDevice(value)));

            else if (value >= 0.5d) setOpen();
            else setClose();
        }

        /// <inheritdoc/>
        public override void setTiltPosition(double value)
        {
            onConsole?.Invoke(string.Format("setTiltPosition: {0}, value: {1}, hasTilt: {2}", ID, value, hasTilt));

            if (!hasTilt) return;

            var v = positionScale.toDevice(value);

            // The same Dimmer inversion as in update() is applied, so a scaled 30 is sent as 70 to
            // a Dimmer item.
            Owner.command(this, Tilt, "" + (Tilt.isType("Dimmer") ? 100L - v : v));
        }
    }
}
