/*
 * Presents one piece of hub equipment as a controller lock through a single switch or contact
 * point. A point state of ON reads as locked and closed, OFF as unlocked and opened; lock and
 * close send ON, while unlock and open send OFF through the owner.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
    public class OpenHABLock : SOLNOTECLockDevice, IOpenHABDevice {
        public OpenHABLock(SOLNOTECOpenHAB owner, OpenHABEquipment e) {
            Owner = owner; Equipment = e;
            hasTransition = false;
            OpenHABDevice.establish(this, owner, e);
            // The first switch or contact point is used, with e.point("Switch") as a fallback when
            // none matches by type.
            Point = e.Points.FirstOrDefault(x => x.isType("Switch") || x.isType("Contact")) ?? e.point("Switch");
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
        public OpenHABItem Point { get; private set; }
        public override string ToString() {
            return string.Format("OpenHABLock({0}, {1}, On={2}, Online={3})", ID, Name, isOn, isAvailable);
        }
        public static bool isLock(OpenHABEquipment e) {
            return e.point("Switch") != null;
        }
        /// <summary>
        /// Any state other than ON or OFF, including a missing one, leaves isOn and state as they
        /// were.
        /// </summary>
        public void update() {
            onConsole?.Invoke("Updating OpenHABLock: " + ID);
            try {
                OpenHABDevice.available(this, Owner);
                var x = Point?.State;
                if (x == "ON") {
                    isOn = true;
                    state = SOLNOTECMoveState.closed;
                } else if (x == "OFF") {
                    isOn = false;
                    state = SOLNOTECMoveState.opened;
                }
            } catch (Exception e) {
                onException?.Invoke("Updating OpenHABLock: " + ID, e);
            }
        }
        public override void setLock() {
            onConsole?.Invoke("Setting OpenHABLock lock: " + ID);
            // Point may be null here, and the command is still passed to the owner.
            Owner.command(this, Point, "ON");
        }
        public override void setUnlock() {
            onConsole?.Invoke("Setting OpenHABLock unlock: " + ID);
            Owner.command(this, Point, "OFF");
        }
        /// <summary>
        /// Close and open have no separate commands and reuse lock and unlock.
        /// </summary>
        public override void setClose() {
            setLock();
        }
        public override void setOpen() {
            setUnlock();
        }
    }
}
