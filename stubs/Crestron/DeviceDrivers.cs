/*
 * Stand-in for the host's driver API (the control system's home program is not rebuilt here): the
 * types and members this driver calls, and no more. The host creates a driver with creation args
 * whose Definition lists the configuration items, applies a configuration step through the
 * driver's ConfigurationController (action, step id, values) and gets back the errors per item.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Editor;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>
    /// What the host hands a driver besides its args; this driver only passes it on.
    /// </summary>
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, Test }

        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public enum DeviceUxCategory { Light, Lock, Shade, Cover, Entry, Fan, Thermostat, Sensor, MediaPlayer, Switch, Outlet, Appliance }

    /// <summary>
    /// Error messages keyed by configuration item id.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>
    /// What the host keeps of a driver or a device of it: its configuration, its category, and a
    /// signal that its definition changed and must be read again.
    /// </summary>
    public abstract class ConfigurableDriverEntity
    {
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        [Obsolete("The category follows from the device's definition.")]
        public DeviceUxCategory UxCategory { get; set; }

        public event Action DefinitionChanged;

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Editor
{
    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>
    /// One item of a configuration step as the host shows it.
    /// </summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string StepId { get; set; }
        public string Label { get; set; }
        public string Hint { get; set; }
        public DriverEntityValue? Value { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// A controller that hands every step the host applies to the driver's callback.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _callback;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> callback)
        {
            Args = args;
            _callback = callback;
        }

        public DriverControllerCreationArgs Args { get; }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _callback(action, stepId, values);
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value the host passes: text, a number or a flag.
    /// </summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
