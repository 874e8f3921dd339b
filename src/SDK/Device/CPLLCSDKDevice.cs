/*
 * The base of a device handler, the part of a paired device that does its work. The paired device
 * calls it in this order: establishAttributes builds the device's own configuration from its
 * settings, RetrieveAttributes reads it back once applied, establishActions and establishEvents
 * declare what the host may invoke and hear, handleInitialization and update show the device's
 * state as live values, and updateUIInitialize and updateUI show its kind and availability.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDevice : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECBaseDevice _device;

        /// <summary>
        ///     Whether the installer allows the host's user to control the device
        /// </summary>
        private bool _click = true;

        public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            _owner = owner;
            _device = device;
        }

        protected ICPLLCOwner owner()
        {
            return _owner;
        }

        /// <summary>
        ///     The owner's settings
        /// </summary>
        protected CPLLCSDKSettings getSettings()
        {
            return _owner.Settings;
        }

        /// <summary>
        ///     The owner's live values
        /// </summary>
        protected CPLLCSDKLiveValues getLiveValues()
        {
            return _owner.liveValues;
        }

        /// <summary>
        ///     Actions are declared when the device has them and the installer allows control
        /// </summary>
        protected bool canAct
        {
            get { return getSettings().hasActions && _click; }
        }

        public virtual void Link()
        {
            onConsole?.Invoke($"{GetType().Name} Link {_device.ID}");
        }

        /// <summary>
        ///     The device's own step: an item for each setting the installer is asked for
        /// </summary>
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> callback)
        {
            onConsole?.Invoke($"{GetType().Name} establishAttributes {_device.ID}");
            CPLLCSDKSettings settings = getSettings();
            CPLLCIO io = new CPLLCIO(new DriverControllerCreationArgs(), null);
            io.addStep(_device.ID);
            if (settings.promptScreen)
            {
                if (settings.promptClick && settings.hasClick) io.addItem("click", "Allow control", settings.defClick);
                if (settings.promptAuto) io.addItem("auto", "Gesture", settings.defAuto);
                if (settings.promptFeedback) io.addItem("feedback", "Show feedback", settings.defFeedback);
                if (settings.promptTileOnly && settings.hasTileOnly) io.addItem("tileOnly", "Tile only", settings.defTileOnly);
                if (settings.promptPin && settings.hasPin) io.addItem("pin", "PIN", string.Empty, string.Empty, false, true);
                if (settings.promptFields) io.addItem("address", "Address", _device.Address);
                if (settings.promptPolling) io.addItem("polling", "Polling seconds", (long)_device.pollingSeconds);
                if (settings.promptIcons) io.addItem("icon", "Icon", settings.ui);
                io.addItem("home", "On the home page", settings.defHome);
                io.addItem("room", "In a room", settings.defRoom);
            }
            _owner.IO = io;
            _owner.ConfigurationController = new DelegateDataDrivenConfigurationController(io.Args, callback);
        }

        /// <summary>
        ///     The values the device always shows
        /// </summary>
        public virtual void establishProperties()
        {
            getLiveValues().setLive("name", _device.Name);
        }

        /// <summary>
        ///     Read back the applied settings
        /// </summary>
        public void RetrieveAttributes()
        {
            _click = getSettings().promptClick && getSettings().hasClick ? _owner.IO.getBool("click") : getSettings().defClick;
            onConsole?.Invoke($"{GetType().Name} RetrieveAttributes {_device.ID} click:{_click}");
        }

        public virtual void establishActions()
        {
        }

        public virtual void establishEvents()
        {
        }

        /// <summary>
        ///     Show the first state
        /// </summary>
        public void handleInitialization()
        {
            update();
            updateUI();
        }

        /// <summary>
        ///     Show the device's state
        /// </summary>
        public virtual void update()
        {
        }

        public void updateUIInitialize()
        {
            getLiveValues().setLive("ui", getSettings().ui);
        }

        public void updateUI()
        {
            getLiveValues().setLive("online", _device.isAvailable);
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke($"{GetType().Name} Dispose {_device.ID}");
        }
    }
}
