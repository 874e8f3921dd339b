/*
 * Drives an openHAB connection for the driver: begin builds the configuration steps,
 * ApplyConfigurationItems calls connect when a step is applied or the login step is tested, and
 * connect checks the token with a separate checker before linking a shared SOLNOTECOpenHAB
 * connector. The connector reports items back through addDevice, which turns each one into a
 * paired extension chosen by createExtension. It reports failures through handlers that either
 * answer the configuration step being run or force a reconnect. Connection state is shared through
 * volatile fields: a signature of the last good ip, port and token, a generation counter that
 * later failures bump, and the id of the thread currently inside Link.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using static SOLNOTEC.SDK.SOLNOTECVersion;

namespace SOLNOTEC.SDK.OpenHAB.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Static device shared by every instance; its Name and URL identify the driver to the base
        /// constructor, and its URL is registered by addLM in begin.
        /// </summary>
        private static SOLNOTECBaseDevice dynDevice = new SOLNOTECBaseDevice()
        {
            Name = pDeviceName,
            URL = pDriver
        };

        /// <summary>
        /// Created lazily inside connect under _sync and reused by every later connect; its
        /// callbacks are wired once, when it is created.
        /// </summary>
        private SOLNOTECOpenHAB _connector;
        /// <summary>
        /// Bumped by handleFailure when a failure arrives on a thread other than the one inside
        /// Link; connect compares it with the value taken before Link, so a failure reported while
        /// the link ran keeps that link from being recorded as good.
        /// </summary>
        private volatile int _generation;
        /// <summary>
        /// True while the current link is only a test (connect(false)); notFound uses it to choose
        /// between marking the IP option invalid and raising an error.
        /// </summary>
        private volatile bool _isTest;
        private volatile bool _isDisposed;

        /// <summary>
        /// Serializes connect so only one login check and Link run at a time; Dispose does not take
        /// it and signals through _isDisposed instead.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Separate instance used only for checkLogin, so the token is checked without going
        /// through the paired connector.
        /// </summary>
        private readonly SOLNOTECOpenHAB _checker = new SOLNOTECOpenHAB();
        /// <summary>
        /// Holds "ip:port@token" for the last Link that succeeded with no failure in between; it is
        /// cleared before every Link and on failures, so a matching value means the link is still
        /// good.
        /// </summary>
        private volatile string _signature = string.Empty;
        /// <summary>
        /// Same format, for the last combination that checkLogin accepted; it lets connect skip the
        /// login check when only relinking, and handleFailure clears it.
        /// </summary>
        private volatile string _loginSignature = string.Empty;
        /// <summary>
        /// Managed thread id of the thread inside _connector.Link, or -1 when none; isLinkThread
        /// compares against it.
        /// </summary>
        private volatile int _linkThread = -1;

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, dynDevice, pDeviceName, pDeviceIdentity)
        {
            // Setup failures go to onException instead of out of the constructor, so the driver
            // still loads with whatever begin completed.
            try
            {
                // Start it off
                begin();
            }
            catch (Exception e)
            {
                onException(nameof(Platform), e);
            }
        }

        /// <summary>
        ///     Unload the Platform
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(nameof(Dispose));
            // Set first, so a connect running on another thread returns after its login check, or
            // disposes the connector itself after Link.
            _isDisposed = true;
            base.Dispose();
            // Null when no connect has created a connector yet.
            _connector?.Dispose();
            _checker.Dispose();
        }

        /// <summary>
        ///     Turn on verbose connsole information
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke(nameof(handleDebug));
            base.handleDebug();
            // Reaches the connector only if one exists; a connector created later gets the console
            // in connect through setConsole.
            _connector?.setConsole(onConsole);
            _checker.onConsole = onConsole;
        }

        /// <summary>
        ///     Initial setup of Configuration elements
        /// </summary>
        private void begin()
        {
            onConsole?.Invoke(nameof(begin));
            // IO is set first, before all the gen() calls that build the configuration.
            setIO(new CPLLCIO(getCreationArgs(), getResources()));
            // Console output from gen() is hooked only when testing; onException is always hooked.
            if (isTesting)
            {
                gen().onConsole = toConsole;
            }
            gen().onException = onException;
            // Default port 8080 matches the fallback that connect uses when the configured port is
            // zero or negative.
            gen().establishIP("OpenHAB IP", SOLNOTECOpenHAB.defaultPort);

            gen().addStep(pLogin);
            gen().addLM(dynDevice.URL);

            // connect reads this text back under the key pLLLToken and trims it.
            gen().addString("pLLLToken", "Token", "Paste your token here", string.Empty, false, true);
            // Ties error key pLLLToken to the token field, and pLLLForbidden to the IP and port
            // fields.
            gen().errorsOn("pLLLToken", new string[] { "pLLLToken" });
            gen().errorsOn("pLLLForbidden", new string[] { "pLLLIP", "pLLLPort" });

            // Adds the option groups for relays as lights, native shades, fans and sensors, plus a
            // temperature scale option.
            gen().addAsLights();
            gen().addNativeShades();
            gen().addNativeFans();
            gen().addNativeSensors();
            gen().addTempScale(true);
            // Runs after every item has been added, so fillIn sees the full list.
            CPLLCIO.fillIn(gen().Args.Definition.Items);
            // The controller is built last, with ApplyConfigurationItems as its callback, and then
            // handed back to gen() so both sides use the same controller.
            ConfigurationController = new DelegateDataDrivenConfigurationController(gen().Args,
                ApplyConfigurationItems);
            gen().ConfigurationController = ConfigurationController;
        }

        /// <summary>
        ///     Apply Step Values and (Re)load OHLD Connector if needed
        /// </summary>
        /// <param name="action">Applying or Testing</param>
        /// <param name="stepId">Step being applied</param>
        /// <param name="values">Hash of input</param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction action,
                string stepId,
                IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{pDeviceName}.{nameof(ApplyConfigurationItems)}:{action} at {stepId}");
            try
            {
                // Skip CI
                if (stepId == pIgnore)
                {
                    // The ignored step returns null directly, bypassing base handling, connect and
                    // handleApplyConfigurationItemsReturn.
                    return null;
                }

                // Drive the platform
                base.ApplyConfigurationItems(action, stepId, values);

                // Open and share a connection to OHLD
                bool isApply = action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
                // Connects on any Apply step, or on a Test of the pLogin step, and only while
                // eDict is empty; for example, a Test at pLogin with no entries calls
                // connect(false), a test link, while a Test at any other step does nothing here.
                if ((isApply || action == DataDrivenConfigurationController.ApplyConfigurationAction.Test && stepId == pLogin) && eDict.Count == 0)
                {
                    connect(isApply);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the normal return still runs, so the step result always
                // comes from handleApplyConfigurationItemsReturn.
                onException(nameof(ApplyConfigurationItems), e);
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        ///     Load OHLD Connector if needed and get All Devices
        /// </summary>
        /// <param name="isApply">Apply OHLD Pairing, not just testing</param>
        private void connect(bool isApply)
        {
            onConsole?.Invoke($"{pDeviceName}.{nameof(connect)}({isApply})");

            // IP and token are trimmed and a missing value becomes empty; an empty IP later skips
            // the login check.
            string ip = (gen().getString("pLLLIP") ?? string.Empty).Trim();
            // The long from configuration is cast to int; a value of zero or below falls back to
            // 8080.
            int port = (int)gen().getLong("pLLLPort");
            string token = (gen().getString("pLLLToken") ?? string.Empty).Trim();
            if (port <= 0)
            {
                port = SOLNOTECOpenHAB.defaultPort;
            }

            // Identity of this connection; for example ip hub, port 0 and token abc give
            // "hub:8080@abc", which is compared with _signature and _loginSignature.
            string current = string.Format("{0}:{1}@{2}", ip, port, token);
            try
            {
                // Everything from here to the end of Link runs under _sync, so concurrent Apply
                // calls wait for the link in progress.
                lock (_sync)
                {
                    if (_isDisposed)
                    {
                        return;
                    }

                    // Connect only once for a successful connection
                    if (_connector != null && current == _signature)
                    {
                        return;
                    }

                    // The login is checked only for a new combination that has an IP; a
                    // combination already accepted, or an empty IP, goes straight to Link.
                    if (current != _loginSignature && ip != string.Empty)
                    {
                        // checkLogin gives true, false or null; only false stops here, and null
                        // continues to Link without being cached, so the next connect checks
                        // again.
                        bool? result = _checker.checkLogin(ip, port, token);
                        onConsole?.Invoke($"{pDeviceName}.{ip}:{port} checkLogin:{result}");
                        if (result == false)
                        {
                            // A rejected token is reported through invalidToken and no link is
                            // attempted.
                            invalidToken();
                            return;
                        }

                        if (result == true)
                        {
                            _loginSignature = current;
                        }

                        // Dispose may have run during the check, because it does not wait for
                        // _sync.
                        if (_isDisposed)
                        {
                            return;
                        }
                    }

                    // The first connect creates and wires the connector; later ones reuse it, with
                    // failures routed through handleFailure and items through addDevice.
                    if (_connector == null)
                    {
                        _connector = new SOLNOTECOpenHAB();
                        _connector.onException = onException;
                        _connector.onError = reportError;
                        _connector.onInvalidIP = handleInvalidIP;
                        _connector.onInvalidToken = handleInvalidToken;
                        _connector.onNotFound = handleNotFound;
                        _connector.onAdd = addDevice;
                        _connector.onUpdate = onUpdate;
                        _connector.onEnd = onEnd;
                        _connector.setConsole(onConsole);
                    }

                    // Skip current signature

                    _signature = string.Empty;
                    // Item Add vs Update
                    _isTest = !isApply;
                    // Generation is captured before Link; a handleFailure from another thread
                    // during Link changes it and voids this result.
                    int generation = _generation;
                    // Marks this thread so that callbacks raised synchronously inside Link are
                    // answered directly by handleFailure instead of forcing a reconnect.
                    _linkThread = Thread.CurrentThread.ManagedThreadId;
                    bool linked = false;
                    try
                    {
                        // isApply true applies pairing; false only tests.
                        linked = _connector.Link(ip, port, token, isApply);
                    }
                    finally
                    {
                        // Reset even when Link throws, so a later callback on this thread is not
                        // mistaken for one raised during Link.
                        _linkThread = -1;
                    }

                    // If Dispose ran while Link was in progress, the connector is disposed here as
                    // well and no signature is recorded.
                    if (_isDisposed)
                    {
                        _connector.Dispose();
                        return;
                    }

                    // Recorded only when Link succeeded and no failure arrived meanwhile;
                    // otherwise _signature stays empty and the next Apply links again.
                    if (linked && generation == _generation)
                    {
                        _signature = current;
                    }
                }
            }
            catch (Exception e)
            {
                onException("OHLD Connect", e);
            }
        }

        /// <summary>
        ///     Check if this is called from within the running connection
        /// </summary>
        /// <returns></returns>
        private bool isLinkThread()
        {
            onConsole?.Invoke($"{pDeviceName}.{nameof(isLinkThread)}:{_linkThread}");
            return Thread.CurrentThread.ManagedThreadId == _linkThread;
        }

        /// <summary>
        ///     Something bad happened, reset login and possibly report issue to user
        /// </summary>
        /// <param name="handler">Handler while connecting</param>
        /// <param name="name">Error name</param>
        private void handleFailure(Action handler, string name)
        {
            onConsole?.Invoke($"{name}()");
            // Inside Link the failure belongs to the configuration step being applied, so the
            // step-specific handler, such as invalidToken, reports it.
            if (isLinkThread())
            {
                handler();
                return;
            }

            // Trigger Reconnect
            _generation++;
            _signature = string.Empty;
            _loginSignature = string.Empty;
            onError(name);
        }

        /// <summary>
        ///     Report the server as not found
        /// </summary>
        private void notFound()
        {
            onConsole?.Invoke($"{pDeviceName}.{nameof(notFound)}:{_isTest}");
            // In a test link the IP option is marked invalid; after an applied link the signature
            // is cleared so that the next Apply retries, and an error is raised.
            if (_isTest)
            {
                invalidOption("pLLLIP", pLLLIP);
            }
            else
            {
                _signature = string.Empty;
                onError(pLLLIP);
            }
        }

        /// <summary>
        ///     Report Connector Error
        /// </summary>
        /// <param name="name"></param>
        private void reportError(string name)
        {
            onConsole?.Invoke(nameof(reportError));
            // Passes connector errors straight through without resetting the signatures, unlike
            // handleFailure.
            onError(name);
        }

        /// <summary>
        ///     Create A Paired Device
        /// </summary>
        /// <param name="device">Device from OHLD</param>
        private void addDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(addDevice)} {device.ID}:{device.Name}:{device.GetType().Name}");
            try
            {
                // Filter Out This New Device
                if (_isDisposed || filterPairedDevice(device))
                {
                    // Devices that arrive after Dispose, or that filterPairedDevice rejects, are
                    // dropped.
                    return;
                }

                // Create one and add it to the list
                IPlatformExtension p = createExtension(device);
                // null means createExtension has no mapping for this device type, so the device is
                // not paired.
                if (p == null)
                {
                    return;
                }

                // Remember and Start it up as a Device and a WebSocket listener
                establishPairedDevice(p, device, p.UxCategory);
            }
            catch (Exception e)
            {
                // Caught here so a failure on one device does not throw back into the connector
                // that reported it.
                onException("OHLD Add", e);
            }
        }

        /// <summary>
        ///     Create UX extension
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private IPlatformExtension createExtension(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(createExtension)}:{device.ID}");
            // Case order matters: garage doors and gates become entries before the native-shade
            // case is tried, and siren and valve relays are matched before the outlet category, so
            // a siren outlet pairs as a siren switch.
            switch (device)
            {
                case OpenHABLight light:
                    return new CPLLCSDKPairedLight(this, light, isTesting);
                case OpenHABLock @lock:
                    return new CPLLCSDKPairedLock(this, @lock, isTesting);
                case OpenHABCover cover when cover.Category == SOLNOTECCoverCat.garagedoor || cover.Category == SOLNOTECCoverCat.gate:
                    return new CPLLCSDKPairedEntry(this, cover, isTesting);
                // Any other cover pairs as a native shade, passing hasPosition, when
                // useNativeShades is set; otherwise it pairs as a generic cover.
                case OpenHABCover cover when useNativeShades:
                    return new CPLLCSDKPairedShade(this, cover, isTesting, true, cover.hasPosition);
                case OpenHABCover cover:
                    return new CPLLCSDKPairedCover(this, cover, isTesting);
                case OpenHABFan fan:
                    return new CPLLCSDKPairedFan(this, fan, isTesting);
                case OpenHABThermostat hvac:
                    return new CPLLCSDKPairedHVAC(this, hvac, isTesting);
                case OpenHABMeasure measure:
                    return new CPLLCSDKPairedSensor(this, measure, isTesting, sensorKind(measure.Kind));
                case OpenHABMedia media:
                    return new CPLLCSDKPairedMediaPlayer(this, media, isTesting);
                case OpenHABScene scene:
                    return new CPLLCSDKPairedButton(this, scene, isTesting);
                case OpenHABSensor sensor:
                    // Binary sensors take their on and off text from the item; the remaining
                    // options are left null.
                    return new CPLLCSDKPairedBinarySensor(this, sensor, isTesting, sensor.TextOn, sensor.TextOff, null, null, null, null, null, null);
                case OpenHABRelay @switch when @switch.isSiren:
                    // Sirens and valves get a named switch style and pass true as the last
                    // argument, where plain relays at the end pass false.
                    return new CPLLCSDKPairedSwitch(this, @switch, isTesting, "switchSiren", null, null, null, null, null, true);
                case OpenHABRelay @switch when @switch.isValve:
                    return new CPLLCSDKPairedSwitch(this, @switch, isTesting, "switchValve", null, null, null, null, null, true);
                case OpenHABRelay @switch when @switch.Category == SOLNOTECSwitchCat.outlet:
                    return new CPLLCSDKPairedOutlet(this, @switch, isTesting);
                case OpenHABRelay relay:
                    return new CPLLCSDKPairedSwitch(this, relay, isTesting, null, null, null, null, null, null, false);
                default:
                    // Unmatched types yield null, which addDevice skips.
                    return null;
            }
        }

        /// <summary>
        ///     Set a Sensor type
        /// </summary>
        /// <param name="kind"></param>
        /// <returns></returns>
        private static SOLNOTECSensorKind sensorKind(OpenHABMeasureKind kind)
        {
            // contact maps to contactClosure, motion to occupancy and water to water; any other
            // kind gives none.
            switch (kind)
            {
                case OpenHABMeasureKind.contact:
                    return SOLNOTECSensorKind.contactClosure;

                case OpenHABMeasureKind.motion:
                    return SOLNOTECSensorKind.occupancy;

                case OpenHABMeasureKind.water:
                    return SOLNOTECSensorKind.water;

                default:
                    return SOLNOTECSensorKind.none;
            }
        }

        /// <summary>
        ///     Recreate components to handle pairing request
        /// </summary>
        /// <param name="old"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(pairAgain)} {device.ID}");
            // The old extension is not reused; a new one is built from the current device, so a
            // device whose type no longer matches gives null.
            return createExtension(device);
        }

        /// <summary>
        ///     OHLD IP or Network Error
        /// </summary>
        private void handleInvalidIP()
        {
            // Each connector failure callback goes through handleFailure with its own direct
            // handler and error name; not-found uses notFound with the name pLLLIP.
            handleFailure(invalidIPAddress, nameof(invalidIPAddress));
        }

        /// <summary>
        ///     OHLD Authentication Error
        /// </summary>
        private void handleInvalidToken()
        {
            handleFailure(invalidToken, nameof(invalidToken));
        }

        /// <summary>
        ///     OHLD Not Found Error
        /// </summary>
        private void handleNotFound()
        {
            handleFailure(notFound, pLLLIP);
        }
    }
}
