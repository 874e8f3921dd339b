/*
 * Builds the configuration the host shows for a driver or a device and keeps the values the host
 * applies to it. Items go into the step added last (fillIn gives the items added before any step
 * the first step); errorsOn names the items an error key is shown on; values are read back by key,
 * falling back to the item's own value until the host applies one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Editor;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCIO
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private string _step = string.Empty;
        private readonly Dictionary<string, string[]> _errorsOn = new Dictionary<string, string[]>();
        private readonly Dictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();

        public CPLLCIO(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; private set; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public void addStep(string id)
        {
            onConsole?.Invoke("addStep " + id);
            _step = id;
        }

        public void addItem(string key, string label, object value, string hint = "", bool required = false, bool secret = false)
        {
            onConsole?.Invoke($"addItem {_step}.{key}");
            Args.Definition.Items.Add(new ConfigurationItem
            {
                Id = key,
                StepId = _step,
                Label = label,
                Hint = hint,
                Value = new DriverEntityValue(value),
                Required = required,
                Secret = secret
            });
        }

        /// <summary>
        ///     The server's address and TCP port
        /// </summary>
        public void establishIP(string label, int port)
        {
            addItem("pLLLIP", label, string.Empty, "Address of the server", true);
            addItem("pLLLPort", "Port", (long)port);
        }

        /// <summary>
        ///     A "learn more" link
        /// </summary>
        public void addLM(string url)
        {
            addItem("pLLLLink", "Learn more", url);
        }

        public void addString(string key, string label, string hint, string value, bool required, bool secret)
        {
            addItem(key, label, value, hint, required, secret);
        }

        public void addAsLights()
        {
            addItem("pLLLAsLights", "Show switches as lights", false);
        }

        public void addNativeShades()
        {
            addItem("pLLLNativeShades", "Pair covers as shades", false);
        }

        public void addNativeFans()
        {
            addItem("pLLLNativeFans", "Pair fans as native fans", false);
        }

        public void addNativeSensors()
        {
            addItem("pLLLNativeSensors", "Pair sensors as native sensors", false);
        }

        public void addTempScale(bool celsius)
        {
            addItem("pLLLCelsius", "Temperatures in °C", celsius);
        }

        /// <summary>
        ///     Show the error of this key on these items
        /// </summary>
        public void errorsOn(string key, string[] items)
        {
            _errorsOn[key] = items;
        }

        /// <summary>
        ///     Put the items added before any step into the first step
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            string step = items.Select(item => item.StepId).FirstOrDefault(id => !string.IsNullOrEmpty(id)) ?? string.Empty;
            foreach (ConfigurationItem item in items.Where(item => string.IsNullOrEmpty(item.StepId)))
            {
                item.StepId = step;
            }
        }

        public void setValues(IDictionary<string, DriverEntityValue?> values)
        {
            lock (_values)
            {
                foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    _values[pair.Key] = pair.Value;
                }
            }
        }

        public string getString(string key)
        {
            return value(key)?.ToString();
        }

        public long getLong(string key)
        {
            long result;
            return long.TryParse(getString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0L;
        }

        public bool getBool(string key)
        {
            bool result;
            return bool.TryParse(getString(key), out result) && result;
        }

        private DriverEntityValue? value(string key)
        {
            lock (_values)
            {
                DriverEntityValue? result;
                if (_values.TryGetValue(key, out result) && result.HasValue)
                {
                    return result;
                }
            }
            return Args.Definition.Items.FirstOrDefault(item => item.Id == key)?.Value;
        }

        /// <summary>
        ///     Errors by key as errors on the items they are shown on; null without errors
        /// </summary>
        public ConfigurationItemErrors errorsOf(Dictionary<string, string> eDict)
        {
            if (eDict.Count == 0)
            {
                return null;
            }
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> pair in eDict)
            {
                string[] items;
                if (!_errorsOn.TryGetValue(pair.Key, out items))
                {
                    items = new[] { pair.Key };
                }
                foreach (string item in items)
                {
                    errors[item] = pair.Value;
                }
            }
            return errors;
        }
    }
}
