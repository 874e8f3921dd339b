/*
 * Makes the button-list device build an interlock list, then reads its current value and changes
 * its mode through casts of the inherited _list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Base;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) 
            : base(owner, device, item, number){}
        /// <summary>
        /// This override makes _list an interlock list, which the casts below rely on.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(@"{0} ClassType: Interlock, item: {1}, button-count: {2}", getListDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(getLiveValues(), getSettings().coverType, 100, item, number);
        }
        public string Current
        {
            get
            {
                // Gives an empty string, never null, when _list is missing or is another list
                // type.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty;
            }
        }
        /// <summary>
        /// Logs even when the cast fails and no mode is set.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("Interlock Set Mode " + getListDevice().Name + " Mode:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
