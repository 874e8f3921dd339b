/*
 * Presents a server scene as a button device identified by its uid. It has no equipment and no
 * polling, update only refreshes availability, and a press asks Owner to run the scene by its Uid.
 */
using SOLNOTEC.BaseClass;




namespace SOLNOTEC.Devices
{
    public class OpenHABScene : SOLNOTECButtonDevice, IOpenHABDevice
    {
        public const string cPrefix = "scene-";

        public string DeviceId => ID;


        public SOLNOTECOpenHAB Owner { get; private set; }
        private void setOwner(SOLNOTECOpenHAB b) => Owner = b;

        public OpenHABEquipment Equipment => null;

        public SOLNOTECBaseDevice Device => this;


        public string Uid { get; private set; }
        private void setUid(string b) => Uid = b;



        public OpenHABScene(SOLNOTECOpenHAB owner, string uid, string name)
        {
            setOwner(owner);
            setUid(uid);
            // This is the same value idOf returns for the uid.
            ID = idOf(uid);
            Name = name;
            Address = owner.Address;
            Manufacturer = cHABID;
            Model = cScene;

            hasPolling = false;
            update();

            isInitialized = true;
        }


        public override string ToString() => $"{GetType().Name}> ID: {ID} Name: {Name} Avail: {isAvailable}";



        /// <summary>
        /// For uid "abc" this gives "scene-abc".
        /// </summary>
        public static string idOf(string uid) =>
            $"{cPrefix}" + uid;


        public void update()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Updating...");
            OpenHABDevice.available(this, Owner);
        }


        public override void setPress()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Press!");
            Owner.runScene(Uid);
        }
    }
}
