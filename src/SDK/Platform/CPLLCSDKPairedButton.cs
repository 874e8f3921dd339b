/*
 * Pairs a button device, which the platform uses for scenes, as a sensor-category tile whose press
 * triggers an event. The constructor fills Settings, builds a CPLLCSDKDeviceButton handler on the
 * extension itself, and has it declare attributes, with ApplyConfigurationItems as the callback,
 * and then properties. Link wires the handler, ApplyConfigurationItems runs its setup once eDict
 * is empty, and Trigger fires its event. Disposal is routed to the handler through disposeWrapper.
 */
using System.Collections.Generic;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Editor;
using Crestron.DeviceDrivers.EntityModel.Data;
using System;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Device shown by this button; updateDevice replaces it.
        /// </summary>
        private SOLNOTECButtonDevice _button;

        private SOLNOTECButtonDevice getButton()
        {
            return _button;
        }

        private void setButton(SOLNOTECButtonDevice b)
        {
            _button = b;
        }
        /// <summary>
        /// Built once, in the constructor, and disposed through disposeHandler.
        /// </summary>
        private CPLLCSDKDeviceButton _handler;

        private CPLLCSDKDeviceButton getHandler()
        {
            return _handler;
        }

        private void setHandler(CPLLCSDKDeviceButton b)
        {
            _handler = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false) : base(owner, device.ID)
        {
            // The device goes to both the base property and the local field; they point at the
            // same object until updateDevice swaps the local one.
            Device = device;
            setButton(device);

            // Reference Backpointer
            Base = this;
            // Base is set before the handler is created below, because the handler receives it;
            // Entity also points at this extension.
            Entity = this;

            // Reference for disposal
            disposeWrapper = disposeHandler;

            // Backdrop
            _module = nameof(CPLLCSDKPairedButton);
            // The testing flag is kept both on the extension and in Settings.
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            // The category property is marked obsolete, so its warning is suppressed around this
            // one assignment.
            UxCategory = DeviceUxCategory.Sensor;
#pragma warning restore CS0618
            Settings.ui = "Button";
            Settings.isDevice = true; // Is Device
            // Keeps a coverType already present in Settings, otherwise uses "Button"; textClose
            // then shows the same text.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "Button" : Settings.coverType;
            Settings.textClose = Settings.coverType;
            Settings.promptScreen = true; // Show Screen
            Settings.promptClick = false; // Ask For Click
            Settings.promptFields = false; // Ask For Address and Extended Address
            Settings.promptPin = false; // ask for a PIN
            Settings.promptAuto = false; // Ask For Auto
            Settings.promptFeedback = false; // Ask For Feedback
            Settings.promptTileOnly = false; // Ask For Tile Only
            Settings.promptPolling = false; // Don't Ask For Polling
            Settings.promptIcons = false; // Don't Ask for Icons
            Settings.defClick = true; // Allow Actuation
            Settings.defFeedback = false; // No Feedback
            Settings.defHome = false; // No Home
            Settings.defRoom = true; // Room Capable Default On
            Settings.defTileOnly = true; // Tile Only Default On
            // The default gesture is a single press.
            Settings.defAuto = GESTURE_SINGLE;
            Settings.hasActions = true; // Has Actions
            Settings.hasEvents = true; // Has Events
            Settings.hasClick = true; // Has Click
            Settings.hasTileOnly = true; // Can be Tile Only
            Settings.hasPin = false; // No PIN Entry
            // The handler is created only after Settings are complete.
            setHandler(new CPLLCSDKDeviceButton(Base, getButton()));

            // Basics
            getHandler().establishAttributes(ApplyConfigurationItems);
            // establishAttributes, given ApplyConfigurationItems as its callback, runs before
            // establishProperties.
            getHandler().establishProperties();
        }

        // ------------------------------------------------------------------ Base Device
        /// <summary>
        ///     ToString
        /// </summary>
        /// <returns>Name</returns>
        public override string ToString()
        {
            return "Button:" + getButton().Name;
        }

        // ------------------------------------------------------------------ Updates
        /// <summary>
        ///     Special Handling to Update (OHLD Feedback Loop)
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getButton().Name + "::" + sFinishing);
            // Only the local reference changes; Device keeps the object given to the constructor.
            setButton((SOLNOTECButtonDevice)device);
        }

        /// <summary>
        ///     Do linkage bwtween the Declared Parameters, the Device Owner and the Platform
        ///     Add to run copy for Finishing Block
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"Link {nameof(CPLLCSDKPairedButton)}:{getButton().Name}:{isTesting}");
            _name = getButton().Name;
            getHandler().onConsole = toConsole;
            getHandler().onException = onException;
            // Console and exception hooks are wired before the handler links.
            getHandler().Link();
        }

        // ------------------------------------------------------------------ Actions
        /// <summary>
        ///     Forward Action From Link's Configuration
        /// </summary>
        /// <param name="user">User</param>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($"Trigger {nameof(CPLLCSDKPairedButton)}:{getButton().Name} by {user}");
            // The user is only logged; the handler fires the same event whoever triggers it.
            getHandler().triggerEvent();
        }

        /// <summary>
        ///     Grab Constructor and Dynamic Entries and Save for Later
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, 
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedButton)}.{getButton().Name}.{nameof(ApplyConfigurationItems)}:{action} at {stepId}");

            // Skip CI
            if (stepId == pIgnore)
            {
                // The ignored step returns null, with no setup.
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);

            // Setup runs only when eDict is empty: attributes, actions, events and initialization,
            // then the definition change and onEnd; unlike the binary sensor, no update runs
            // before the definition change.
            if (eDict.Count == 0)
            {
                getHandler().RetrieveAttributes();
                getHandler().establishActions();
                getHandler().establishEvents();
                getHandler().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                // A polling button is polled once, after setup.
                if (getButton().hasPolling)
                {
                    getButton().pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        ///     Post Setup
        /// </summary>
        public override void onInitialize()
        {
            getHandler().updateUIInitialize();
        }

        /// <summary>
        ///     UI Update
        /// </summary>
        public override void onUpdate()
        {
            getHandler().updateUI();
        }

        // ------------------------------------------------------------------ Internal
        private void disposeHandler()
        {
            // The null-conditional call makes disposal do nothing when there is no handler.
            getHandler()?.Dispose();
        }
    }
}
