/*
 * The base of every paired device: the extension the host lists for one device of the driver. It
 * keeps the device, the settings it shows, its live values, its own configuration and the actions
 * and events it declares; the host invokes an action by name and reads the live values. Its
 * console and exception output goes through the platform that owns it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatformExtension : ConfigurableDriverEntity, IPlatformExtension, ICPLLCOwner
    {
        protected const string pIgnore = SOLNOTECVersion.pIgnore;
        protected const string GESTURE_SINGLE = "single";

        private readonly CPLLCSDKPlatform _owner;
        private readonly Dictionary<string, Action<string>> _actions = new Dictionary<string, Action<string>>();
        private readonly HashSet<string> _events = new HashSet<string>();

        /// <summary>
        ///     Errors of the step being applied, by error key
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        protected string _module = string.Empty;
        protected string _name = string.Empty;
        protected bool isTesting;

        /// <summary>
        ///     Set by onEnd, once the extension's setup has finished
        /// </summary>
        protected bool sFinishing;

        /// <summary>
        ///     What Dispose also disposes
        /// </summary>
        protected Action disposeWrapper;

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            _owner = owner;
            ID = id;
            IO = new CPLLCIO(new DriverControllerCreationArgs(), owner.getResources());
            liveValues.onChanged = (name, text) => owner.onLive?.Invoke(Entity, name, text);
        }

        public string ID { get; private set; }

        public SOLNOTECBaseDevice Device { get; set; }

        /// <summary>
        ///     The owner the handler works for
        /// </summary>
        public ICPLLCOwner Base { get; set; }

        /// <summary>
        ///     The extension the host is told about
        /// </summary>
        public IPlatformExtension Entity { get; set; }

        public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();

        public CPLLCSDKLiveValues liveValues { get; } = new CPLLCSDKLiveValues();

        public CPLLCIO IO { get; set; }

        public Action<string> onConsole
        {
            get { return _owner.onConsole; }
        }

        public void toConsole(string message)
        {
            _owner.toConsole(message);
        }

        public void onException(string name, Exception e)
        {
            _owner.onException(name, e);
        }

        // ------------------------------------------------------------------ Actions and events
        public IEnumerable<string> Actions
        {
            get
            {
                lock (_actions)
                {
                    return _actions.Keys.ToList();
                }
            }
        }

        public void addAction(string name, Action<string> action)
        {
            lock (_actions)
            {
                _actions[name] = action;
            }
        }

        /// <summary>
        ///     Run a declared action; false for an unknown one
        /// </summary>
        public bool invoke(string action, string value)
        {
            onConsole?.Invoke($"{_module}.{_name} invoke {action} {value}");
            Action<string> run;
            lock (_actions)
            {
                if (!_actions.TryGetValue(action, out run))
                {
                    return false;
                }
            }
            try
            {
                run(value);
            }
            catch (Exception e)
            {
                onException($"{_module}.{_name} {action}", e);
            }
            return true;
        }

        /// <summary>
        ///     An action's value as a number
        /// </summary>
        protected static double number(string value)
        {
            return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public void addEvent(string name)
        {
            lock (_events)
            {
                _events.Add(name);
            }
        }

        /// <summary>
        ///     Tell the host of a declared event; false for an unknown one
        /// </summary>
        public bool raiseEvent(string name)
        {
            lock (_events)
            {
                if (!_events.Contains(name))
                {
                    return false;
                }
            }
            _owner.onEvent?.Invoke(Entity, name);
            return true;
        }

        // ------------------------------------------------------------------ Configuration
        /// <summary>
        ///     Apply the extension's own step with its defaults
        /// </summary>
        public void setup()
        {
            ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, ID,
                new Dictionary<string, DriverEntityValue?>());
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            IO.setValues(values);
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return IO.errorsOf(eDict);
        }

        /// <summary>
        ///     The setup step is done
        /// </summary>
        protected void onEnd()
        {
            sFinishing = true;
            onConsole?.Invoke($"{_module}.{_name} ready");
        }

        // ------------------------------------------------------------------ Life
        public virtual void Link()
        {
            _name = Device.Name;
        }

        public virtual void Update()
        {
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void updateDevice(SOLNOTECBaseDevice device)
        {
            Device = device;
        }

        public virtual void Trigger(string user)
        {
        }

        public virtual void Dispose()
        {
            disposeWrapper?.Invoke();
        }
    }
}
