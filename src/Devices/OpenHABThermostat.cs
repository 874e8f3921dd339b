/*
 * Adapts one openHAB equipment group into a thermostat device built on CPLLCHVACDevice. The
 * constructor picks the setpoint, temperature, humidity, fan and mode items from the equipment's
 * points, sets fixed setpoint ranges, builds the mode tables and then calls update once. update
 * copies the items' current states into the base-class fields. The send and set methods go the
 * other way, turning a mode, fan mode or temperature into an Owner.command on the matching item.
 * The modes and fanModes dictionaries from buildModes serve both directions: keys are the names
 * shown to the processor, and values are the option keys sent back to openHAB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public class OpenHABThermostat : CPLLCHVACDevice, IOpenHABDevice
	{
		/// <summary>
		/// Expects at least one Number or String point, which isThermostat checks; the list[0]
		/// fallback below depends on it.
		/// </summary>
		public OpenHABThermostat(SOLNOTECOpenHAB owner, OpenHABEquipment e)
		{
			setOwner(owner); setEquipment(e); OpenHABDevice.establish(this, owner, e);
			List<OpenHABItem> list = points(e);
			// HeatPoint is picked first because isCoolPoint excludes it, so one item never becomes
			// both setpoints.
			setHeatPoint(list.FirstOrDefault(p => p.named("HeatSet")));
			setCoolPoint(list.FirstOrDefault(isCoolPoint));
			// With neither setpoint matched, the first Number or String point serves as the single
			// heat setpoint.
			if (HeatPoint == null && CoolPoint == null) setHeatPoint(list[0]);
			// FanPoint is set before ModePoint because isModePoint rejects the item already taken
			// as FanPoint.
			setTemperature(e.Points.FirstOrDefault(p => p.named("Temperature") || p.named("Temp"))); setHumidity(e.Points.FirstOrDefault(p => p.named("Humidity"))); setFanPoint(e.Points.FirstOrDefault(p => p.named("FanMode"))); setModePoint(e.Points.FirstOrDefault(isModePoint));
			// useSingleSetPoint is true whenever only one setpoint item exists, including the
			// list[0] fallback.
			isCentigrade = owner.isCentigrade; useSingleSetPoint = HeatPoint == null || CoolPoint == null; hasThermostat = true; hasSync = false;
			// Limits are fixed by unit and shared by heat, cool and auto: 7 to 35 in steps of 0.5
			// for Celsius, and 45 to 95 in steps of 1 for Fahrenheit.
			int lowest = (isCentigrade ? 7 : 45);
			int highest = (isCentigrade ? 35 : 95);
			double increment = (isCentigrade ? 0.5 : 1.0);
			heat = new SOLNOTECRange
			{
				min = lowest,
				max = highest,
				step = increment
			};
			cool = new SOLNOTECRange
			{
				min = lowest,
				max = highest,
				step = increment
			};
			auto = new SOLNOTECRange
			{
				min = lowest,
				max = highest,
				step = increment
			};
			// buildModes must run before update, which reads modes and fanModes.
			buildModes();
			update();
			isInitialized = true;
		}

		public string DeviceId
		{
			get
			{
				return ID;
			}
		}

		public SOLNOTECOpenHAB Owner
		{
			get;
			private set;
		}

		private void setOwner(SOLNOTECOpenHAB value)
		{
			Owner = value;
		}

		public OpenHABEquipment Equipment
		{
			get;
			private set;
		}

		private void setEquipment(OpenHABEquipment value)
		{
			Equipment = value;
		}

		public SOLNOTECBaseDevice Device
		{
			get
			{
				return this;
			}
		}

		public OpenHABItem Temperature
		{
			get;
			private set;
		}

		private void setTemperature(OpenHABItem value)
		{
			Temperature = value;
		}

		public OpenHABItem Humidity
		{
			get;
			private set;
		}

		private void setHumidity(OpenHABItem value)
		{
			Humidity = value;
		}

		public OpenHABItem HeatPoint
		{
			get;
			private set;
		}

		private void setHeatPoint(OpenHABItem value)
		{
			HeatPoint = value;
		}

		public OpenHABItem CoolPoint
		{
			get;
			private set;
		}

		private void setCoolPoint(OpenHABItem value)
		{
			CoolPoint = value;
		}

		public OpenHABItem ModePoint
		{
			get;
			private set;
		}

		private void setModePoint(OpenHABItem value)
		{
			ModePoint = value;
		}

		public OpenHABItem FanPoint
		{
			get;
			private set;
		}

		private void setFanPoint(OpenHABItem value)
		{
			FanPoint = value;
		}

		public override string ToString()
		{
			// Braces are doubled so string.Format emits literal braces; the result is JSON-like,
			// with single-quoted strings and temperatures shown with at least one decimal.
			return string.Format("{{\r\n   'id':'{0}',\r\n   'name':'{1}',\r\n   'status':{{\r\n      'hvacMode':'{2}',\r\n      'ambientTemp':{3:0.0#####},\r\n      'heatTemp':{4:0.0#####},\r\n      'coolTemp':{5:0.0#####},\r\n      'fanMode':'{6}',\r\n      'isAvailable':{7}\r\n   }}\r\n}}",
				ID,
				Name,
				currentMode,
				currentTemp,
				heat.value,
				cool.value,
				currentFanMode,
				isAvailable);
		}

		/// <summary>
		/// Only Number and String items can be setpoints.
		/// </summary>
		private static List<OpenHABItem> points(OpenHABEquipment e)
		{
			return e.Points.Where(p => p.isType("Number") || p.isType("String")).ToList();
		}

		/// <summary>
		/// The point-count check guarantees that the constructor's list[0] fallback has an item to
		/// take.
		/// </summary>
		public static bool isThermostat(OpenHABEquipment e)
		{
			return (e.isClass("Heating") || e.isClass("Cooling")) && points(e).Count > 0;
		}

		/// <summary>
		/// With a ModePoint, each option becomes a mode keyed by its normalised name, and duplicate
		/// names keep the first option. Without one, a single mode is inferred from which setpoints
		/// exist and mapped to an empty command value.
		/// </summary>
		private void buildModes()
		{
			onConsole?.Invoke("OpenHABThermostat buildModes() " + ID);
			modes = new Dictionary<string, string>();
			if (ModePoint != null)
			{
				foreach (KeyValuePair<string, string> option in ModePoint.Options)
				{
					string key = modeOf(option.Key, option.Value);
					if (!modes.ContainsKey(key)) modes.Add(key, option.Key);
				}
			}
			else if (HeatPoint != null && CoolPoint != null)
				modes["heat_cool"] = string.Empty;
			else if (HeatPoint != null)
				modes["heat"] = string.Empty;
			else
				modes["cool"] = string.Empty;
			fanModes = new Dictionary<string, string>();
			if (FanPoint != null)
			{
				foreach (KeyValuePair<string, string> option in FanPoint.Options)
				{
					// Fan modes are keyed by the label of each option and mapped to the option key
					// that will be sent.
					string key = OpenHABDevice.label(option.Value);
					if (!fanModes.ContainsKey(key)) fanModes.Add(key, option.Key);
				}
			}
		}

		/// <summary>
		/// Tries the option key, then its label, each lower-cased with spaces and dashes turned
		/// into underscores. For example, key '3' with label 'Heat Cool' gives 'heat_cool' from the
		/// label. If neither names a known mode, OpenHABDevice.label of the label is used.
		/// </summary>
		private static string modeOf(string key, string label)
		{
			foreach (string name in new string[]
			{
				key,
				label
			})
			{
				string word = (name ?? string.Empty).ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
				switch (word)
				{
				case "off":
					return "off";
				case "heat":
				case "heating":
					return "heat";
				case "cool":
				case "cooling":
					return "cool";
				case "auto":
				case "heat_cool":
				case "heatcool":
					return "heat_cool";
				}
			}
			return OpenHABDevice.label(label);
		}

		/// <summary>
		/// Reverse lookup from an item state to the mode name whose value matches it. An unmatched
		/// state yields a default pair with a null Key, so the state's own label is returned
		/// instead; a null or empty state gives an empty string.
		/// </summary>
		private static string lookupKey(Dictionary<string, string> map, string state)
		{
			if (string.IsNullOrEmpty(state)) return string.Empty;
			return map.FirstOrDefault(entry => entry.Value == state).Key ?? OpenHABDevice.label(state);
		}

		/// <summary>
		/// Exceptions are reported through onException rather than thrown, and fields already
		/// assigned before the failure keep their new values.
		/// </summary>
		public void update()
		{
			onConsole?.Invoke("SOLNOTECThermostat update() " + ID);
			try
			{
				OpenHABDevice.available(this, Owner);
				if (ModePoint != null)
				{
					string state = ModePoint.State;
					// A null mode state reads as off; without a ModePoint the single inferred mode
					// is used.
					currentMode = (state == null ? "off" : lookupKey(modes, state));
				}
				else
					currentMode = modes.Keys.First();
				// Any mode name other than off counts as on.
				isOn = (currentMode != "off");
				currentFanMode = ((FanPoint == null) ? string.Empty : lookupKey(fanModes, FanPoint.State));
				double? temperature = OpenHABDevice.temperature(Temperature, isCentigrade);
				hasCurrentTemp = (temperature != null);
				if (hasCurrentTemp) currentTemp = temperature.Value;
				double? relativeHumidity = Humidity?.number();
				hasHumidity = (relativeHumidity != null);
				if (hasHumidity) humidity = relativeHumidity.Value;
				double? heatSetpoint = OpenHABDevice.temperature(HeatPoint, isCentigrade);
				double? coolSetpoint = OpenHABDevice.temperature(CoolPoint, isCentigrade);
				if (heatSetpoint != null) heat.value = heatSetpoint.Value;
				if (coolSetpoint != null) cool.value = coolSetpoint.Value;
				// With only one setpoint value, heat and cool both mirror it.
				if (heatSetpoint != null && coolSetpoint == null) cool.value = heatSetpoint.Value;
				if (coolSetpoint != null && heatSetpoint == null) heat.value = coolSetpoint.Value;
				if (heatSetpoint != null && coolSetpoint != null)
				{
					// Auto is the midpoint rounded to one decimal, e.g. heat 20 and cool 23 give
					// 21.5. With one setpoint it equals that value, and with none it keeps its
					// last value.
					auto.value = Math.Round((heatSetpoint.Value + coolSetpoint.Value) / 2.0, 1);
				}
				else if (heatSetpoint != null || coolSetpoint != null)
				{
					auto.value = (heatSetpoint ?? coolSetpoint).Value;
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECThermostat update() " + ID, ex);
			}
		}

		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke("SOLNOTECThermostat sendModeCommand() " + ID + " [ " + mode + " ]");
			if (ModePoint != null)
			{
				string value;
				// A null mode, or a name not in the table, sends nothing; nothing is sent without
				// a ModePoint either. The value sent is the option key stored by buildModes.
				if (modes.TryGetValue(mode ?? string.Empty, out value))
					Owner.command(this, ModePoint, value);
			}
		}

		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke("SOLNOTECThermostat sendFanCommand() " + ID + " [ " + command + " ]");
			if (FanPoint != null)
			{
				string value;
				// As with modes, only names present in fanModes are sent.
				if (fanModes.TryGetValue(command ?? string.Empty, out value))
					Owner.command(this, FanPoint, value);
			}
		}

		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke(string.Format("SOLNOTECThermostat setHeatTemp() {0} {1}", ID, temp));
			heat.value = temp;
			// The local value is set before the command is sent, and a missing heat item falls
			// back to the cool item.
			setSetpoint(HeatPoint ?? CoolPoint, temp);
		}

		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke(string.Format("SOLNOTECThermostat setCoolTemp() {0} {1}", ID, temp));
			cool.value = temp;
			// Falls back to the heat item when there is no cool item.
			setSetpoint(CoolPoint ?? HeatPoint, temp);
		}

		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke(string.Format("SOLNOTECThermostat setAutoTemp() {0} {1}", ID, temp));
			auto.value = temp;
			// With only one setpoint item, auto writes to that item directly.
			if (HeatPoint == null || CoolPoint == null)
			{
				setSetpoint(HeatPoint ?? CoolPoint, temp);
				return;
			}
			// Keeps the current spread around the new centre, but never less than two steps. With
			// heat 20, cool 24, step 0.5 and temp 23, the half-spread is 2, so heat becomes 21 and
			// cool 25. If cool is not above heat, the half-spread is 0.5, giving 22.5 and 23.5.
			double halfSpread = Math.Max(cool.value - heat.value, auto.step * 2.0) / 2.0;
			setHeatTemp(temp - halfSpread);
			setCoolTemp(temp + halfSpread);
		}

		private void setSetpoint(OpenHABItem item, double temp)
		{
			onConsole?.Invoke(string.Format("SOLNOTECThermostat setSetpoint() {0} {1} {2}", ID, item?.Name, temp));
			if (item == null) return;
			// Invariant culture keeps a dot as the decimal separator; items with a Temperature
			// dimension get the unit appended, e.g. 21.5 becomes '21.5 °C'.
			string value = temp.ToString("0.#####", CultureInfo.InvariantCulture);
			Owner.command(this, item, (item.Dimension == "Temperature") ? (value + " " + (isCentigrade ? "°C" : "°F")) : value);
		}

		private bool isCoolPoint(OpenHABItem item)
		{
			// The first item other than HeatPoint that relates to Setpoint or Point, or is named
			// cool, becomes the cool setpoint.
			return item != HeatPoint && (item.relates("Setpoint", "Point") || item.named("cool"));
		}

		private bool isModePoint(OpenHABItem item)
		{
			// Needs options to build the mode table from, and must not be the fan item.
			return item.isType("String", "Number") && item.Options.Count > 0 && item != FanPoint && (item.relates("Command") || item.named("FanOperatingMode"));
		}
	}
}
