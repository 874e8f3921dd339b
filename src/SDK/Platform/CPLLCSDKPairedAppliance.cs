/*
 * Pairs an appliance device with the platform by wrapping it in a CPLLCSDKDeviceAppliance handler
 * that does the actual work. Link names the extension and wires the handler's logging before
 * linking it. ApplyConfigurationItems runs the handler's setup sequence once eDict is empty, and
 * Update, onInitialize, onUpdate and alert forward to the same handler. updateDevice only swaps
 * the stored device.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Device currently represented; updateDevice replaces it when a newer object arrives.
        /// </summary>
        private SOLNOTECApplianceDevice _appliance;

        private SOLNOTECApplianceDevice getAppliance()
        {
            return _appliance;
        }

        private void setAppliance(SOLNOTECApplianceDevice b)
        {
            _appliance = b;
        }
        /// <summary>
        /// Handler that all attribute, action, event and UI work is delegated to.
        /// </summary>
        private CPLLCSDKDeviceAppliance _handler;

        private CPLLCSDKDeviceAppliance getHandler()
        {
            return _handler;
        }

        private void setHandler(CPLLCSDKDeviceAppliance b)
        {
            _handler = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="function">OHLD function name, see mapFunction</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, string function, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setAppliance(device);

            // Reference Backpointer
            Base = this;
            Entity = this;

            _module = nameof(CPLLCSDKPairedAppliance);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.Appliance;
#pragma warning restore CS0618
            string source, destination;
            mapFunction(function, out source, out destination);
            // The destination names the kind of appliance shown; the source is what it reports.
            Settings.ui = destination == string.Empty ? "appliance" : destination;
            Settings.isDevice = true; // Is Device
            Settings.promptScreen = true; // Show Screen
            Settings.defRoom = true; // Room Capable Default On
            Settings.hasActions = false; // No Actions
            Settings.hasEvents = true; // Has Events
            setHandler(new CPLLCSDKDeviceAppliance(Base, getAppliance(), source));

            // Basics
            getHandler().establishAttributes(ApplyConfigurationItems);
            getHandler().establishProperties();
        }

        /// <summary>
        ///     ToString
        /// </summary>
        /// <returns>Name</returns>
        public override string ToString()
        {
            return "Appliance:" + getAppliance().Name;
        }

        /// <summary>
        ///     Map an OHLD function name to a source and a destination,
        ///     ignoring case and underscores
        /// </summary>
        /// <param name="name"></param>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        private static void mapFunction(string name, out string source, out string destination)
        {
            // Lowercases the name and drops underscores before matching, so "Robot_Cleaner"
            // becomes "robotcleaner" and maps to destination robot with an empty source; null is
            // treated as empty.
            var key = (name ?? string.Empty).ToLowerInvariant().Replace("_", string.Empty);
            switch (key)
            {
                case "switch":
                    source = "powerSwitch";
                    destination = "appliance";
                    return;
                case "drying":
                    source = "serviceDrying";
                    destination = "dyer";
                    return;
                // statewashing and washing share one mapping; feeding and the robot names get a
                // destination but no source.
                case "statewashing":
                case "washing":
                    source = "serviceWashing";
                    destination = "washer";
                    return;
                case "airconditioning":
                    source = "powerSwitchAirConditioning";
                    destination = "appliance";
                    return;
                case "feeding":
                    source = "";
                    destination = "feeding";
                    return;
                case "robot":
                case "robotcleaner":
                    source = "";
                    destination = "robot";
                    return;
            }

            // Unknown names give an empty source and destination, so both out values are always
            // assigned.
            source = string.Empty;
            destination = string.Empty;
        }

        // ------------------------------------------------------------------ Updates
        /// <summary>
        ///     Special Handling to Update (OHLD Feedback Loop)
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getAppliance().Name + "::" + sFinishing);
            // Only the reference is replaced; nothing is pushed to the handler or the UI here.
            setAppliance((SOLNOTECApplianceDevice)device);
        }

        /// <summary>
        ///     Do linkage bwtween the Declared Parameters, the Device Owner and the Platform
        ///     Add to run copy for Finishing Block
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"Link {nameof(CPLLCSDKPairedAppliance)}:{getAppliance().Name}:{isTesting}");
            // _name is taken from the device before the handler links, so it matches the device at
            // link time.
            _name = getAppliance().Name;
            getHandler().onConsole = toConsole;
            getHandler().onException = onException;
            // Console and exception hooks are set before the handler's Link, so anything it logs
            // while linking is captured.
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
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedAppliance)}.{getAppliance().Name}.{nameof(ApplyConfigurationItems)}:{action} at {stepId}");

            // Skip CI
            if (stepId == pIgnore)
            {
                // The ignored step returns null, with no base handling and no handler setup.
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);

            // Setup runs only when eDict is empty: attributes are read first, then actions and
            // events are declared, initialization runs, the definition change is raised, onEnd
            // closes the step, and onApplied tells any listener.
            if (eDict.Count == 0)
            {
                getHandler().RetrieveAttributes();
                getHandler().establishActions();
                getHandler().establishEvents();
                getHandler().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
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
        /// <returns>If Event is Supported</returns>
        public bool alert(string name)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedAppliance)}.{getAppliance().Name}.{nameof(alert)}:{name}");
            // Returns whatever the handler reports as support for the named event.
            return getHandler().alert(name);
        }

        /// <summary>
        ///     onApplied Callback
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;
    }
}
