/*
 * Two mutable data holders: one for a single forecast day and one for a weather sensor's
 * last-known state. Every property is a plain get/set over a private field with no validation or
 * change notification, so callers may fill them in any order and null strings are stored as given.
 * Each class's ToString joins its fields into one semicolon-separated line for logging or display.
 * Nothing ties the two classes together.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    /// <summary>
    /// Represents a weather forecast day
    /// </summary>
    public class SOLNOTECWeatherForecast
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so a forecast whose date was never set prints that minimum
        /// date rather than failing.
        /// </summary>
        private DateTime _date = DateTime.MinValue;
        /// <summary>
        /// The date of the forecast day
        /// </summary>
        public DateTime date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = value;
            }
        }

        /// <summary>
        /// Defaults to 0, which can't be told apart from a real reading of 0; the same holds for
        /// _low.
        /// </summary>
        double _high = 0;
        /// <summary>
        /// The high temperature of the forecase day
        /// </summary>
        public double high
        {
            get
            {
                return _high;
            }
            set
            {
                _high = value;
            }
        }

        private string _conditions = string.Empty;
        /// <summary>
        /// The weather conditions (e.g. Sunny) of the forecast day
        /// </summary>
        public string conditions
        {
            get
            {
                return _conditions;
            }
            set
            {
                _conditions = value;
            }
        }

        private string _icon = string.Empty;
        /// <summary>
        /// The weather icon or URL of the forecast day
        /// </summary>
        public string icon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
            }
        }

        double _low = 0;
        /// <summary>
        /// The low temperaure of the forecase day
        /// </summary>
        public double low
        {
            get
            {
                return _low;
            }
            set
            {
                _low = value;
            }
        }

        /// <summary>
        /// Chance of precipitation as a whole number; ToString appends a percent sign, so 40 prints
        /// as "Chance:40%". No range is enforced, so values outside 0–100 print unchanged.
        /// </summary>
        long _precipChance = 0;
        public long precipChance
        {
            get
            {
                return _precipChance;
            }
            set
            {
                _precipChance = value;
            }
        }

        /// <summary>
        /// To String Method
        /// </summary>
        /// <returns>Weather forecast as a string</returns>
        public override string ToString()
        {
            // The icon is left out of this line. Values go through string.Format, so the date and
            // doubles follow the current culture and a null conditions prints as empty, e.g.
            // "Cond:; High:21.5".
            return string.Format("Date:{0}; Cond:{1}; High:{2}; Low:{3}; Chance:{4}%", this.date, this.conditions, this.high, this.low, this.precipChance);
        }
    }


    /// <summary>
    /// Represents a Weather Sensor
    /// </summary>
    public class SOLNOTECWeatherSensor
    {
        private string _id = string.Empty;
        /// <summary>
        /// The ID of the sensor
        /// </summary>
        public string id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        private string _name = string.Empty;
        /// <summary>
        /// The namee of the sensor
        /// </summary>
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Until set, this holds the enum's default (zero) value.
        /// </summary>
        private SOLNOTECWeatherSensorKind _kind;
        /// <summary>
        /// The kind of sensor
        /// </summary>
        public SOLNOTECWeatherSensorKind kind
        {
            get
            {
                return _kind;
            }
            set
            {
                _kind = value;
            }
        }

        private bool _isPresent = false;
        /// <summary>
        /// The precense state of the sensor
        /// </summary>
        public bool isPresent
        {
            get
            {
                return _isPresent;
            }
            set
            {
                _isPresent = value;
            }
        }

        private double _temperature = 0;
        /// <summary>
        /// The temperature of a temperature sensor
        /// </summary>
        public double temperature
        {
            get
            {
                return _temperature;
            }
            set
            {
                _temperature = value;
            }
        }

        /// <summary>
        /// Starts at -1 rather than 0, unlike the other numeric fields, so a sensor whose humidity
        /// was never set prints "Hum:-1" instead of looking like a real zero reading.
        /// </summary>
        private long _humidity = -1;
        /// <summary>
        /// The humidity of a humidity temperature sensor
        /// </summary>
        public long humidity
        {
            get
            {
                return _humidity;
            }
            set
            {
                _humidity = value;
            }
        }

        private double _value = 0;
        /// <summary>
        /// The value of a value sensor
        /// </summary>
        public double value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Defaults to false, so a sensor whose wetness was never set reads as dry.
        /// </summary>
        private bool _isWet = false;
        /// <summary>
        /// The state of the wet sensor
        /// </summary>
        public bool isWet
        {
            get
            {
                return _isWet;
            }
            set
            {
                _isWet = value;
            }
        }

        /// <summary>
        /// To String Method
        /// </summary>
        /// <returns>Weather sensor as a string</returns>
        public override string ToString()
        {
            // Status is empty for a present sensor and "Absent" otherwise, so a present one gives
            // "Status:; Temp: 0" and an absent one "Status:Absent; Temp: 0". Every field prints
            // whatever the kind, so a humidity sensor still shows Temp, Val and Wet. "Temp:" is
            // the only label followed by a space.
            return string.Format("ID:{0}; Name:{1}; Kind:{2}; Status:{3}; Temp: {4}; Hum:{5}; Val:{6}; Wet:{7}", this.id, this.name, this.kind, this.isPresent ? string.Empty : "Absent", this.temperature, this.humidity, this.value, this.isWet);
        }
    }
}
