/*
 * Pairs a lock: lock and unlock actions that call the lock's own commands, and whether it is
 * locked as a live value.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Wraps one lock as a paired entity with two actions and two live values. The constructor
    /// registers lock and unlock, updateDevice swaps in a newer device object, and Update publishes
    /// availability and the locked state. Both actions and Update reach the lock through getLock
    /// when they run, so they follow any replacement.
    /// </summary>
    public class CPLLCSDKPairedLock : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLockDevice _lock;

        private SOLNOTECLockDevice getLock()
        {
            return _lock;
        }

        private void setLock(SOLNOTECLockDevice b)
        {
            _lock = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setLock(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedLock);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Lock;
#pragma warning restore CS0618
            Settings.ui = "Lock";
            Settings.hasActions = true;

            addAction("lock", v => getLock().setLock());
            addAction("unlock", v => getLock().setUnlock());
        }

        public override string ToString()
        {
            return "Lock:" + getLock().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getLock().Name + "::" + sFinishing);
            // The cast throws InvalidCastException for a device of another type, leaving the old
            // lock in place.
            setLock((SOLNOTECLockDevice)device);
        }

        public override void Update()
        {
            liveValues.setLive("online", getLock().isAvailable);
            // The locked value is the device's isOn flag, so a lock reporting on shows as locked.
            liveValues.setLive("locked", getLock().isOn);
        }
    }
}
