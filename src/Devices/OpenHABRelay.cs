/*
 * Wraps an emergency, siren or valve equipment as a relay whose on/off state follows one switch
 * point. The constructor sets the flags, picks the point and runs update. update asks the
 * overridable onState for the point's state and leaves isOn untouched when it returns null.
 * OpenHABSensor derives from it, sets its own Point and extends update.
 */
using SOLNOTEC.BaseClass;

using System;
using System.Linq;



namespace SOLNOTEC.Devices
{
    public class OpenHABRelay : SOLNOTECRelayDevice, IOpenHABDevice
    {
        public string DeviceId => ID;


        public SOLNOTECOpenHAB Owner { get; private set; }
        private void setOwner(SOLNOTECOpenHAB b) => Owner = b;

        public OpenHABEquipment Equipment { get; private set; }
        private void setEquipment(OpenHABEquipment b) => Equipment = b;

        public SOLNOTECBaseDevice Device => this;


        /// <summary>
        /// The setter is protected so a subclass can pick a different point after this constructor
        /// has run.
        /// </summary>
        public OpenHABItem Point { get; protected set; }

        public SOLNOTECSwitchCat Category { get; private set; }
        private void setCategory(SOLNOTECSwitchCat b) => Category = b;

        public bool isValve { get; private set; }
        private void setValve(bool b) => isValve = b;

        public bool isSiren { get; private set; }
        private void setSiren(bool b) => isSiren = b;


        public OpenHABRelay(SOLNOTECOpenHAB owner, OpenHABEquipment e)
        {
            setOwner(owner);
            setEquipment(e);

            hasTransition = false;

            OpenHABDevice.establish(this, owner, e);

            setSiren(e.isClass(cSirene) || e.isClass(cSiren));
            setValve(!isSiren && (e.isClass(cValveElectric) || e.isClass(cValveMotor)));
            setCategory(e.isClass(cEmergency) ? SOLNOTECSwitchCat.water : SOLNOTECSwitchCat.generic);
            // Prefers a point linked or related to iSwitch and otherwise falls back to
            // e.point(cSwitch), the point that isRelay requires to exist.
            Point = e.Points.FirstOrDefault(b => b.isLink(iSwitch) || b.relates(iSwitch)) ?? e.point(cSwitch);
            update();

            isInitialized = true;
        }



        public override string ToString() => $"{GetType().Name}> ID: {ID} Name: {Name} Point: {Point?.Name} isOn: {isOn} Avail: {isAvailable}";



        /// <summary>
        /// True only when the equipment has one of the five classes and also has a cSwitch point.
        /// </summary>
        public static bool isRelay(OpenHABEquipment e) =>
            (
            e.isClass(cEmergency) ||
            e.isClass(cSirene) || e.isClass(cSiren) ||
            e.isClass(cValveElectric) || e.isClass(cValveMotor)
            ) && e.point(cSwitch) != null;


        public virtual void update()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Updating...");
            try
            {
                OpenHABDevice.available(this, Owner);
                // A null result, from a missing point or a missing state, keeps the previous isOn
                // and state.
                if (onState() is bool mOn)
                {
                    isOn = mOn;
                    state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke($"{GetType().Name}> {ID}: Updating...", e);
            }
        }


        protected virtual bool? onState()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Is On?");
            // Both cSwitchOn and cContactOpen count as on, so the same check serves switch and
            // contact points.
            return Point?.State is string mSt ? (bool?)(mSt == cSwitchOn || mSt == cContactOpen) : null;
        }
        public override void setClose()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Closes... Readonly? {isReadOnly}");
            // Read-only devices only log here, and no command is sent.
            if (!isReadOnly)
            {
                Owner.command(this, Point, cSwitchOn);
            }
        }
        public override void setOpen()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Opens... Readonly? {isReadOnly}");
            if (!isReadOnly)
            {
                Owner.command(this, Point, cSwitchOff);
            }
        }
    }
}
