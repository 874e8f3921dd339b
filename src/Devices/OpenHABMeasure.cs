using SOLNOTEC.BaseClass;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

using static SOLNOTEC.Devices.OpenHABRelay;
using static SOLNOTEC.Devices.OpenHABSensor;
#if SERIES3
using Crestron.SimplSharp;
#endif


namespace SOLNOTEC.Devices
{
    public class OpenHABMeasure : SOLNOTECSensorDevice, IOpenHABDevice
    {
        public const string cSuffix = "-readings";
        public string DeviceId => ID;


        public SOLNOTECOpenHAB Owner { get; private set; }
        private void setOwner(SOLNOTECOpenHAB b) => Owner = b;

        public OpenHABEquipment Equipment { get; private set; }
        private void setEquipment(OpenHABEquipment b) => Equipment = b;

        public SOLNOTECBaseDevice Device => this;


        public OpenHABMeasureKind Kind { get; private set; }
        private void setKind(OpenHABMeasureKind b) => Kind = b;

        public IOpenHABDevice Of { get; private set; }
        private void setOf(IOpenHABDevice b) => Of = b;

        public OpenHABItem Binary { get; private set; }
        private void setBinary(OpenHABItem b) => Binary = b;



        private readonly Dictionary<string, OpenHABItem> mReadingsByKey = new Dictionary<string, OpenHABItem>();
        public OpenHABMeasure(SOLNOTECOpenHAB owner, OpenHABEquipment e, IOpenHABDevice of = null)
        {
            setOwner(owner);
            setEquipment(e);
            setOf(of);

            hasTransition = false;
            isReadOnly = true;
            OpenHABDevice.establish(this, owner, e);

            if (of != null)
            {
                ID = e.Name + cSuffix;
                Name = e.Label + cSuffix;
            }

            setKind(of == null ? kindOf(e) : OpenHABMeasureKind.none);
            setBinary(binaryOf(e, Kind));
            foreach (KeyValuePair<string, OpenHABItem> mRc in readings(e))
            {
                mReadingsByKey[mRc.Key] = mRc.Value;
            }


            isCelsius = owner.isCentigrade;

            hasTemperature = mReadingsByKey.ContainsKey(cTmp);
            hasHumidity = mReadingsByKey.ContainsKey(cHum);
            hasLightLevel = mReadingsByKey.ContainsKey(cLux);
            hasPressure = mReadingsByKey.ContainsKey(cPrs);
            powerMeter.hasPower = mReadingsByKey.ContainsKey(cPwr);
            powerMeter.hasEnergy = mReadingsByKey.ContainsKey(cNrg);
            powerMeter.hasVoltage = mReadingsByKey.ContainsKey(cVoL);
            powerMeter.hasAmperage = mReadingsByKey.ContainsKey(cAmp);
            airQuality.hasCarbonDioxide = mReadingsByKey.ContainsKey(cAir);
            airQuality.hasIndex = mReadingsByKey.ContainsKey(cAqu);
            hasBatteryLevel = mReadingsByKey.ContainsKey(cBat);
            powerMeter.canResetEnergy = false;

            update();

            isInitialized = true;
        }


        public static readonly string[][] Readings =
        {
            new[] { cTmp, cTmpDev },
            new[] { cHum, cHumDev },
            new[] { cLux, cLuxDev, "switch_LightSource" },
            new[] { cPrs, cPrsDev },
            new[] { cPwr, cPwrDev },
            new[] { cNrg, cNrgDev },
            new[] { cVoL, cVoLDev },
            new[] { cAmp, cAmpDev },
            new[] { cAir, cAirDev },
            new[] { cAqu, cAquDev }
        };


        public override string ToString() => $"{GetType().Name}> ID: {ID} Name: {Name} Kind: {Kind} On: {isOn} C: {temperature} H: {humidity} L: {lightLevel} W: {powerMeter.power} B: {batteryLevel} A: {isAvailable}";



        public static OpenHABItem battery(OpenHABEquipment e) =>
            e.Points.FirstOrDefault(b => b.isLink(cBat) || b.relates(cBat));


        public static Dictionary<string, OpenHABItem> readings(OpenHABEquipment e)
        {
            var mBattery = battery(e);

            var mReadingsByKey = new Dictionary<string, OpenHABItem>();
            foreach (var mR in Readings)
            {
                var mI = e.Points.FirstOrDefault(b => mR.Any(a => b.isLink(a)) || mR.Any(a => b.relates(a)));
                if (mI != null)
                {
                    mReadingsByKey[mR[0]] = mI;
                }
            }
            if (mBattery != null)
            {
                mReadingsByKey[cBat] = mBattery;
            }
            return mReadingsByKey;
        }


        public static bool measures(OpenHABEquipment e, bool withBattery = true) =>
            readings(e) is var mR && mR.Count > (withBattery || !mR.ContainsKey(cBat) ? 0 : 1);


        private static OpenHABItem binaryOf(OpenHABEquipment e, OpenHABMeasureKind k)
        {
            switch (k)
            {
                case OpenHABMeasureKind.contact:
                    return e.point(iContact);
                case OpenHABMeasureKind.motion:
                    if (e.Points.FirstOrDefault(b => b.isLink(iMotion) || b.isLink(iOccupancy) || b.isLink(iMotDor) || b.relates(iMotion, iOccupancy)) is var mM && mM == null)
                    {
                        if (!e.isClass(cMotionSensor))
                        {
                            return null;
                        }
                        return e.point(new[] { cSwitch, iContact });
                    }
                    return mM;
                case OpenHABMeasureKind.water:
                    if (e.Points.FirstOrDefault(b => b.isLink(iLeakage) || b.isLink(iGasLeak)) is var mW && mW == null)
                    {
                        if (!e.isClass(cFloodSensor))
                        {
                            return null;
                        }
                        return e.point(new[] { cSwitch, iContact });
                    }
                    return mW;
                default:
                    return null;
            }
        }


        public static OpenHABMeasureKind kindOf(OpenHABEquipment e)
        {
            if (e.Class == string.Empty)
            {
                return e.Root.isType(iContact) ? OpenHABMeasureKind.contact : OpenHABMeasureKind.none;
            }

            if (binaryOf(e, OpenHABMeasureKind.motion) != null) return OpenHABMeasureKind.motion;
            if (binaryOf(e, OpenHABMeasureKind.water) != null) return OpenHABMeasureKind.water;
            if (binaryOf(e, OpenHABMeasureKind.contact) != null)
            {
                if (e.isClass(cMotionWindow) || e.isClass(cDoor) || e.isClass(cWindow) || e.point(iContact).relates(iClosed, iContactPush))
                {
                    return OpenHABMeasureKind.contact;
                }
            }

            return OpenHABMeasureKind.none;
        }


        private double? readingOf(string v)
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Reading... {v}");
            return mReadingsByKey.TryGetValue(v, out var mR) ? mR.number() : null;
        }
        public void update()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Updating...");
            try
            {
                OpenHABDevice.available(this, Owner);
                if (Of != null)
                {
                    isAvailable = isAvailable && Of.Device.isAvailable;
                }
                lastSeen = Equipment.Points.Select(b => b.LastSeen()).DefaultIfEmpty(DateTime.Now).Max();

                switch (Binary?.State)
                {
                    case string v:
                        isOn = Kind == OpenHABMeasureKind.contact ? v == cContactOpen : v == cSwitchOn || v == cContactOpen;
                        state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
                        break;
                }

                if (mReadingsByKey.TryGetValue(cTmp, out var mT) &&
                    OpenHABDevice.temperature(mT, isCelsius) is double mTC)
                {
                    temperature = mTC;
                }
                if (readingOf(cHum) is double mH)
                {
                    humidity = (long)Math.Round(mH);
                }
                if (readingOf(cLux) is double mL)
                {
                    lightLevel = (long)Math.Round(mL);
                }
                if (readingOf(cPrs) is double mP)
                {
                    pressure = mP;
                }
                if (hasPressure)
                {
                    pressureUnits = mReadingsByKey[cPrs].unit();
                }
                if (readingOf(cPwr) is double mPW)
                {
                    powerMeter.power = convert(mPW, mReadingsByKey[cPwr].unit(), cDEF, 1000);
                }
                if (readingOf(cNrg) is double mEN)
                {
                    powerMeter.energy = convert(mEN, mReadingsByKey[cNrg].unit(), cWHR, 1.0 / 1000);
                }
                if (readingOf(cVoL) is double mVO)
                {
                    powerMeter.voltage = mVO;
                }
                if (readingOf(cAmp) is double mCU)
                {
                    powerMeter.amperage = convert(mCU, mReadingsByKey[cAmp].unit(), cAMP, 1.0 / 1000);
                }
                if (readingOf(cAir) is double mCO2)
                {
                    airQuality.carbonDioxide = (long)Math.Round(mCO2);
                }
                if (readingOf(cAqu) is double mAQ)
                {
                    airQuality.index = (long)Math.Round(mAQ);
                }
                if (readingOf(cBat) is double mB)
                {
                    batteryLevel = (long)Math.Min(100, Math.Max(0, Math.Round(mB)));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke($"{GetType().Name}> {ID}: Updating...", e);
            }
        }
        private static double convert(double v, string u, string w, double f) => u == w ? v * f : v;



        public override void setClose() => onConsole?.Invoke($"{GetType().Name}> Close {ID} device");
        public override void setOpen() => onConsole?.Invoke($"{GetType().Name}> Open {ID} device");
    }
}
