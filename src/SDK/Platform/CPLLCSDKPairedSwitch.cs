/*
 * Pairs a relay as a switch through a CPLLCSDKDeviceRelay handler: on and off actions that call
 * the relay's own commands, and its state, with the texts and icons given for it, as live values.
 * Sirens and valves are switches of their own style whose control the installer is asked about.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice _relay;
        private CPLLCSDKDeviceRelay _handler;

        private SOLNOTECRelayDevice getRelay()
        {
            return _relay;
        }

        private void setRelay(SOLNOTECRelayDevice b)
        {
            _relay = b;
        }

        private CPLLCSDKDeviceRelay getHandler()
        {
            return _handler;
        }

        private void setHandler(CPLLCSDKDeviceRelay b)
        {
            _handler = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        /// <param name="ui">Style, or null for a plain switch</param>
        /// <param name="textOn">Text while on, or null</param>
        /// <param name="textOff">Text while off, or null</param>
        /// <param name="iconOn">Icon while on, or null</param>
        /// <param name="iconOff">Icon while off, or null</param>
        /// <param name="coverType">What it switches, or null</param>
        /// <param name="promptClick">Ask the installer whether the user may switch it</param>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string ui,
            string textOn, string textOff, string iconOn, string iconOff, string coverType, bool promptClick)
            : this(owner, device, testing, DeviceUxCategory.Switch, ui ?? "Switch", textOn, textOff, iconOn, iconOff, coverType, promptClick)
        {
        }

        protected CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, DeviceUxCategory category, string ui,
            string textOn, string textOff, string iconOn, string iconOff, string coverType, bool promptClick)
            : base(owner, device.ID)
        {
            Device = device;
            setRelay(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeHandler;
            _module = GetType().Name;
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = category;
#pragma warning restore CS0618
            Settings.ui = ui;
            Settings.isDevice = true;
            Settings.textClose = textOn ?? string.Empty; // on closes a relay
            Settings.textOpen = textOff ?? string.Empty;
            Settings.iconClose = iconOn ?? string.Empty;
            Settings.iconOpen = iconOff ?? string.Empty;
            Settings.coverType = coverType ?? ui;
            Settings.promptScreen = true;
            Settings.promptClick = promptClick;
            Settings.defClick = true;
            Settings.hasClick = true;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            setHandler(new CPLLCSDKDeviceRelay(Base, getRelay()));
            getHandler().establishAttributes(ApplyConfigurationItems);
            getHandler().establishProperties();
        }

        public override string ToString()
        {
            return Settings.ui + ":" + getRelay().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getRelay().Name + "::" + sFinishing);
            setRelay((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"Link {_module}:{getRelay().Name}:{isTesting}");
            _name = getRelay().Name;
            getHandler().onConsole = toConsole;
            getHandler().onException = onException;
            getHandler().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module}.{getRelay().Name}.{nameof(ApplyConfigurationItems)}:{action} at {stepId}");
            if (stepId == pIgnore)
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                getHandler().RetrieveAttributes();
                getHandler().establishActions();
                getHandler().establishEvents();
                getHandler().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getHandler().update();
        }

        public override void onInitialize()
        {
            getHandler().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getHandler().updateUI();
        }

        private void disposeHandler()
        {
            getHandler()?.Dispose();
        }
    }
}
