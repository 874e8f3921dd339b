/*
 * Handles a button: its press action calls the button's setPress, and triggerEvent tells the host
 * the button was triggered.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Calls must follow the paired device's order: establishActions declares press only when the
    /// settings have actions and RetrieveAttributes left control allowed, and establishEvents
    /// declares pressed only when the settings have events.
    /// </summary>
    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        public const string cPress = "press", cPressed = "pressed";

        private readonly SOLNOTECButtonDevice _button;

        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice button) : base(owner, button)
        {
            _button = button;
        }

        public override void establishActions()
        {
            if (canAct)
            {
                // The action's text argument is ignored, so each call presses the button once.
                owner().addAction(cPress, value => _button.setPress());
            }
        }

        public override void establishEvents()
        {
            if (getSettings().hasEvents)
            {
                owner().addEvent(cPressed);
            }
        }

        public bool triggerEvent()
        {
            onConsole?.Invoke("triggerEvent " + _button.Name);
            // Returns the owner's raiseEvent result unchanged, and pressed exists only if
            // establishEvents declared it.
            return owner().raiseEvent(cPressed);
        }
    }
}
