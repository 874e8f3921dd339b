/*
 * What the connector needs of every openHAB device: its ID, the equipment it was made from (none
 * for a scene), the driver device it is, and a way to read its state again from its items. The
 * measure kinds name the binary state a measure device carries, if any.
 */
namespace SOLNOTEC.Devices
{
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// A device made from openHAB items.
    /// </summary>
    public interface IOpenHABDevice
    {
        string DeviceId { get; }

        OpenHABEquipment Equipment { get; }

        SOLNOTECBaseDevice Device { get; }

        void update();
    }

    /// <summary>
    /// The binary state of a measure device.
    /// </summary>
    public enum OpenHABMeasureKind { none, contact, motion, water }
}
