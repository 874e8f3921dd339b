/*
 * The base of a driver platform: it keeps the configuration the host applies (CPLLCIO), turns
 * errors into errors on configuration items, pairs each device of the driver as an extension the
 * host lists and controls, routes every device update to its extension, and owns the debug switch
 * that turns console output on and off. Relays are paired as lights when that option is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : ConfigurableDriverEntity, IDisposable
    {
        private readonly DriverControllerCreationArgs _args;
        private readonly DriverImplementationResources _resources;
        private readonly SOLNOTECDebugSwitch _debug;
        private readonly Dictionary<string, IPlatformExtension> _paired = new Dictionary<string, IPlatformExtension>();
        private CPLLCIO _io;

        /// <summary>
        ///     Errors of the step being applied, by error key
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        /// <summary>
        ///     Console output while debugging, else null
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        ///     The host's view of live values as they change: extension, name, text
        /// </summary>
        public Action<IPlatformExtension, string, string> onLive;

        /// <summary>
        ///     The host's view of events as they are raised: extension, event name
        /// </summary>
        public Action<IPlatformExtension, string> onEvent;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string name, string identity)
        {
            _args = args;
            _resources = resources;
            Device = device;
            Module = name;
            Identity = identity;
            // A development flag file marks a test installation, which starts with debugging on.
            isTesting = SOLNOTECLicenseFiles.isDevelopment();
            _debug = new SOLNOTECDebugSwitch(GetType().Assembly, name, isTesting);
            _debug.onException = onException;
            _debug.onChanged = isOn => handleDebug();
            _debug.Start();
            handleDebug();
        }

        public SOLNOTECBaseDevice Device { get; private set; }

        public string Module { get; private set; }

        public string Identity { get; private set; }

        public bool isTesting { get; private set; }

        /// <summary>
        ///     The paired devices, as the host lists them
        /// </summary>
        public List<IPlatformExtension> Paired
        {
            get
            {
                lock (_paired)
                {
                    return _paired.Values.ToList();
                }
            }
        }

        protected void setIO(CPLLCIO io)
        {
            _io = io;
        }

        protected CPLLCIO gen()
        {
            return _io;
        }

        protected DriverControllerCreationArgs getCreationArgs()
        {
            return _args;
        }

        public DriverImplementationResources getResources()
        {
            return _resources;
        }

        protected bool useNativeShades
        {
            get { return gen().getBool("pLLLNativeShades"); }
        }

        // ------------------------------------------------------------------ Console
        /// <summary>
        ///     Debug on sends console output to the console, off silences it
        /// </summary>
        protected virtual void handleDebug()
        {
            onConsole = _debug.isOn ? toConsole : (Action<string>)null;
        }

        public void toConsole(string message)
        {
            if (_debug.isOn)
            {
                _debug.Log(message);
            }
        }

        public void onException(string name, Exception e)
        {
            CrestronConsole.PrintLine($"{Module} {name}: {e.Message}");
            toConsole(e.ToString());
        }

        protected void onError(string name)
        {
            CrestronConsole.PrintLine($"{Module} error: {name}");
        }

        // ------------------------------------------------------------------ Configuration
        /// <summary>
        ///     Keep the step's values and start it without errors
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            gen().setValues(values);
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return gen().errorsOf(eDict);
        }

        protected void invalidToken()
        {
            eDict["pLLLToken"] = "The server refused this token";
        }

        protected void invalidIPAddress()
        {
            eDict["pLLLForbidden"] = "Nothing answered at this address";
        }

        protected void invalidOption(string key, string message)
        {
            eDict[key] = message;
        }

        // ------------------------------------------------------------------ Devices
        /// <summary>
        ///     Pair the device here when it is already paired (again, as it changed) or is a relay to
        ///     show as a light; false leaves the pairing to the caller
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            IPlatformExtension old;
            lock (_paired)
            {
                _paired.TryGetValue(device.ID, out old);
            }
            SOLNOTECRelayDevice relay = device as SOLNOTECRelayDevice;
            // A relay that is not a sensor is shown as a light with the relays-as-lights option.
            IPlatformExtension p = gen().getBool("pLLLAsLights") && relay != null && !relay.isReadOnly ?
                new CPLLCSDKPairedLight(this, new SOLNOTECRelayAsLight(relay), isTesting) : null;
            if (p == null)
            {
                if (old == null)
                {
                    return false;
                }
                p = pairAgain(old, device);
            }
            if (p != null)
            {
                establishPairedDevice(p, device, p.UxCategory);
            }
            return true;
        }

        protected abstract IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device);

        /// <summary>
        ///     Keep, link and set up the extension, in place of any earlier one of the device
        /// </summary>
        protected void establishPairedDevice(IPlatformExtension p, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke($"establishPairedDevice {device.ID} as {category}");
            IPlatformExtension old;
            lock (_paired)
            {
                _paired.TryGetValue(device.ID, out old);
                _paired[device.ID] = p;
            }
            old?.Dispose();
            p.Link();
            p.setup();
            p.Update();
            p.onInitialize();
        }

        /// <summary>
        ///     Show the new state of a device on its extension
        /// </summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension p;
            lock (_paired)
            {
                _paired.TryGetValue(device.ID, out p);
            }
            if (p == null)
            {
                return;
            }
            SOLNOTECRelayAsLight light = p.Device as SOLNOTECRelayAsLight;
            if (light != null && light.Relay == device)
            {
                light.sync();
            }
            else if (p.Device != device)
            {
                p.updateDevice(device);
            }
            p.Update();
            p.onUpdate();
        }

        /// <summary>
        ///     New devices were paired: the host reads the list again
        /// </summary>
        protected void onEnd()
        {
            onConsole?.Invoke("onEnd");
            RaiseDefinitionChangedEvent();
        }

        public virtual void Dispose()
        {
            _debug.Dispose();
            foreach (IPlatformExtension p in Paired)
            {
                p.Dispose();
            }
            lock (_paired)
            {
                _paired.Clear();
            }
        }
    }
}
