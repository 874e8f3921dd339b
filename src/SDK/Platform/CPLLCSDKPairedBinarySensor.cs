/*
 * Pairs a relay-style device as a binary sensor through a CPLLCSDKDeviceRelay handler. Link wires
 * the handler, and ApplyConfigurationItems runs its setup once eDict is empty, polls the device
 * once if it polls, and pushes every configured label to the live values. setDisplay later changes
 * a single label by its title. deviceEvent, Update and the UI hooks forward to the handler.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel.Editor;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Device shown by this sensor; updateDevice replaces it, and it is exposed as Sensor.
        /// </summary>
        private SOLNOTECRelayDevice _relay;
        private CPLLCSDKDeviceRelay _handler;
        /// <summary>
        /// Label rows: element 0 is the title and live-value key, and element 2 is the text shown;
        /// setDisplay writes element 2 and showLabels pushes it.
        /// </summary>
        private readonly List<string[]> _labels;

        /// <summary>
        ///     onApplied Callback
        /// </summary>
        public Action<CPLLCSDKPairedBinarySensor> onApplied;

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
        /// <param name="textOn">Text while on, or null for "On"</param>
        /// <param name="textOff">Text while off, or null for "Off"</param>
        /// <param name="title1">Title of a further label, or null for none</param>
        /// <param name="text1">Its text</param>
        /// <param name="title2">Title of a further label, or null for none</param>
        /// <param name="text2">Its text</param>
        /// <param name="title3">Title of a further label, or null for none</param>
        /// <param name="text3">Its text</param>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing,
            string textOn, string textOff, string title1, string text1, string title2, string text2, string title3, string text3)
            : base(owner, device.ID)
        {
            Device = device;
            setRelay(device);

            // Reference Backpointer
            Base = this;
            Entity = this;

            _module = nameof(CPLLCSDKPairedBinarySensor);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Sensor;
#pragma warning restore CS0618
            Settings.ui = "BinarySensor";
            Settings.isDevice = true; // Is Device
            Settings.promptScreen = true; // Show Screen
            Settings.defRoom = true; // Room Capable Default On
            Settings.hasActions = false; // Read Only
            Settings.hasEvents = true; // Has Events

            // Rows: title and live-value key, the state it belongs to, text shown
            _labels = new List<string[]>
            {
                new[] { "On", "on", textOn ?? "On" },
                new[] { "Off", "off", textOff ?? "Off" }
            };
            foreach (var label in new[] { new[] { title1, text1 }, new[] { title2, text2 }, new[] { title3, text3 } })
            {
                if (label[0] != null)
                {
                    _labels.Add(new[] { label[0], string.Empty, label[1] ?? string.Empty });
                }
            }
            setHandler(new CPLLCSDKDeviceRelay(Base, getRelay()));

            // Basics
            getHandler().establishAttributes(ApplyConfigurationItems);
            getHandler().establishProperties();
        }

        /// <summary>
        ///     Device
        /// </summary>
        public SOLNOTECRelayDevice Sensor
        {
            get
            {
                return getRelay();
            }
        }

        /// <summary>
        ///     ToString
        /// </summary>
        /// <returns>Name</returns>
        public override string ToString()
        {
            return "BinarySensor:" + getRelay().Name;
        }

        // ------------------------------------------------------------------ Updates
        /// <summary>
        ///     Special Handling to Update (OHLD Feedback Loop)
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getRelay().Name + "::" + sFinishing);
            // Only the reference is swapped; the handler and labels are left untouched here.
            setRelay((SOLNOTECRelayDevice)device);
        }

        /// <summary>
        ///     Do linkage bwtween the Declared Parameters, the Device Owner and the Platform
        ///     Add to run copy for Finishing Block
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"Link {nameof(CPLLCSDKPairedBinarySensor)}:{getRelay().Name}:{isTesting}");
            _name = getRelay().Name;
            getHandler().onConsole = toConsole;
            getHandler().onException = onException;
            // Hooks are set before Link so the handler's output during linking is captured.
            getHandler().Link();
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
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedBinarySensor)}.{getRelay().Name}.{nameof(ApplyConfigurationItems)}:{action} at {stepId}");

            // Skip CI
            if (stepId == pIgnore)
            {
                // The ignored step returns null, with no setup.
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);

            // When eDict is empty, the handler reads attributes, declares actions and events,
            // initializes, and runs one update before the definition change is raised and onEnd
            // closes the step.
            if (eDict.Count == 0)
            {
                getHandler().RetrieveAttributes();
                getHandler().establishActions();
                getHandler().establishEvents();
                getHandler().handleInitialization();
                getHandler().update();
                RaiseDefinitionChangedEvent();
                onEnd();
                // A polling device is polled once, right after setup.
                if (getRelay().hasPolling)
                {
                    getRelay().pollingUpdate();
                }
                // Every label is pushed once, and then onApplied notifies any listener.
                showLabels();
                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        // ------------------------------------------------------------------ Actions
        /// <summary>
        ///     Update Attributes
        /// </summary>
        public override void Update()
        {
            getHandler().update();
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

        /// <summary>
        ///     Event Handler
        /// </summary>
        /// <param name="name">Event Name</param>
        /// <returns></returns>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedBinarySensor)}.{getRelay().Name}.{nameof(deviceEvent)}:{name}");
            // Returns false when there is no handler; otherwise returns the handler's answer.
            return getHandler()?.deviceEvent(name) ?? false;
        }
        
        /// <summary>
        ///     Change Binary Interface Label Value
        /// </summary>
        /// <param name="title">Label Name</param>
        /// <param name="text">Label Value</param>
        public void setDisplay(string title, string text)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedBinarySensor)}.{getRelay().Name}.{nameof(setDisplay)}:\"{title}\":\"{text}\"");
            // Takes the first row whose title matches exactly; an unknown title changes nothing.
            var mapping = _labels.FirstOrDefault(p => p[0] == title);
            if (mapping == null)
            {
                return;
            }

            // null text is stored as empty; the value stays in the row so a later showLabels
            // repeats it, and it is pushed now only if liveValues exists.
            mapping[2] = text ?? string.Empty;
            liveValues?.setLive(mapping[0], mapping[2]);
        }

        /// <summary>
        ///     Update UI to Configured Labels
        /// </summary>
        private void showLabels()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedBinarySensor)}:{getRelay().Name} Display {_labels.Count}");
            foreach (var mapping in _labels)
            {
                // Skipped when liveValues is null; the texts remain in _labels.
                liveValues?.setLive(mapping[0], mapping[2]);
            }
        }
    }
}
