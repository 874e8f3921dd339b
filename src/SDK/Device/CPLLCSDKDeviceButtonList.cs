/*
 * Handles a device shown as a list of buttons; newList makes the list, which a subclass may
 * replace with another kind.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
    {
        private readonly SOLNOTECListButtonsDevice _device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device)
        {
            _device = device;
            _list = newList(item, number);
        }

        /// <summary>
        ///     The device
        /// </summary>
        protected SOLNOTECListButtonsDevice getListDevice()
        {
            return _device;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getLiveValues(), getSettings().coverType, 100, item, number);
        }
    }
}
