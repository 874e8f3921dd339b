/*
 * The device every driver device derives from: identity, address, polling settings, availability
 * and the console and exception hooks. It also holds the openHAB words that the relay, sensor,
 * measure, media and scene devices read by simple name: item types, item states, semantic class
 * segments, property or tag words for relates, item-name endings for isLink, and units.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    /// <summary>
    /// A device of the driver.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        // Item types and states.
        public const string cSwitch = "Switch", iContact = "Contact", cPlayer = "Player", cMeta = "String";
        public const string cSwitchOn = "ON", cSwitchOff = "OFF", cContactOpen = "OPEN";
        public const string cPlaying = "PLAY", cPaused = "PAUSE", cNext = "NEXT", cPrevious = "PREVIOUS";
        public const string cHABID = "openHAB", cScene = "Scene";

        // Semantic class segments of equipment.
        public const string cEmergency = "Emergency", cSiren = "Siren", cSirene = "Sirene", cValveElectric = "Valve", cValveMotor = "MotorValve";
        public const string cSmoke = "SmokeDetector", cHeat = "HeatDetector", cCO = "CODetector", cGas = "GasDetector", cWater = "LeakSensor";
        public const string cMotionSensor = "MotionDetector", cFloodSensor = "FloodSensor", cMotionWindow = "ContactSensor", cDoor = "Door", cWindow = "Window";

        // Property or tag words, as relates and isLink take them.
        public const string iSwitch = "Switch", iButton = "Button", iClosed = "OpenState", iContactPush = "OpenLevel";
        public const string cSmokeDetection = "Smoke", cHeatDetection = "Heat", cCODetection = "CO", cGasDetection = "Gas", cLeakage = "Water";
        public const string cGasDetectionClosed = "Gas detected", cGasDetectionOpen = "No gas", cLeakageClosed = "Leak detected", cLeakageOpen = "Dry";
        public const string iMotion = "Motion", iOccupancy = "Presence", iMotDor = "alarm_motion", iLeakage = "alarm_flood", iGasLeak = "alarm_gas";
        public const string iShow = "Title", iGroup = "Artist", iIcon = "Album";
        public const string cTmp = "Temperature", cHum = "Humidity", cLux = "Illuminance", cPrs = "Pressure", cPwr = "Power";
        public const string cNrg = "Energy", cVoL = "Voltage", cAmp = "Current", cAir = "CO2", cAqu = "AirQuality", cBat = "Battery";
        public const string cTmpDev = "sensor_temperature", cHumDev = "sensor_relhumidity", cLuxDev = "sensor_luminance", cPrsDev = "sensor_pressure", cPwrDev = "meter_watts";
        public const string cNrgDev = "meter_kwh", cVoLDev = "meter_voltage", cAmpDev = "meter_current", cAirDev = "sensor_co2", cAquDev = "sensor_aqi";

        // Units that are converted: kW to W, Wh to kWh, mA to A.
        public const string cDEF = "kW", cWHR = "Wh", cAMP = "mA";

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;

        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; }
        public int pollingMin { get; set; }
        public int pollingMax { get; set; }

        /// <summary>
        /// Whether the device can be reached now; the host shows it offline otherwise.
        /// </summary>
        public bool isAvailable { get; set; }

        /// <summary>
        /// Set once the device's constructor has read its first state.
        /// </summary>
        public bool isInitialized { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Refreshes a polled device; a device without polling has nothing to ask.
        /// </summary>
        public virtual void pollingUpdate()
        {
            onConsole?.Invoke("pollingUpdate " + ID);
        }
    }
}
