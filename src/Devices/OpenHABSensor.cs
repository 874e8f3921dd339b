/*
 * Turns a detector equipment into a read-only relay. kindOf picks a row of Kinds, the row gives
 * the point key and two texts, and the inherited update sets isOn from that point. A battery level
 * is added only when the equipment has no other readings.
 */
using SOLNOTEC.BaseClass;

using System;
using System.Linq;



namespace SOLNOTEC.Devices
{
    public class OpenHABSensor : OpenHABRelay
    {
        /// <summary>
        /// Each row holds a class, a point key and two texts, which are null in the first three
        /// rows. kindOf returns the first row that matches.
        /// </summary>
        public static readonly string[][] Kinds =
        {
            new[] {cSmoke, cSmokeDetection, null, null},
            new[] {cHeat, cHeatDetection, null, null},
            new[] {cCO, cCODetection, null, null},
            new[] {cGas, cGasDetection, cGasDetectionClosed, cGasDetectionOpen},
            new[] {cWater, cLeakage, cLeakageClosed, cLeakageOpen}
        };

        public string Kind { get; private set; }
        private void setKind(string b) => Kind = b;

        public string TextOn { get; private set; }
        private void setTextOn(string b) => TextOn = b;

        public string TextOff { get; private set; }
        private void setTextOff(string b) => TextOff = b;


        private OpenHABItem mBat;
        public OpenHABSensor(SOLNOTECOpenHAB owner, OpenHABEquipment e) : base(owner, e)
        {
            isReadOnly = true;

            var mSI = kindOf(e);
            setKind(mSI[1]);
            setTextOn(mSI[2]);
            setTextOff(mSI[3]);

            Point = point(e, Kind);

            mBat = OpenHABMeasure.battery(e);
            // True only when a battery point exists and measures(e, false) finds no reading other
            // than the battery.
            hasBatteryLevel = mBat != null && !OpenHABMeasure.measures(e, false);

            update();
        }



        private static OpenHABItem point(OpenHABEquipment e, string k)
        {
            var mPs = e.points(cSwitch, iContact);
            // Prefers a switch or contact point linked to the key or to iButton. Without one, a
            // single candidate is taken, and more than one gives null.
            if (mPs.FirstOrDefault(b => b.isLink(k, iButton)) is var mM && mM == null)
            {
                if (mPs.Count != 1)
                {
                    return null;
                }
                mM = mPs[0];
            }
            return mM;
        }

        public static string[] kindOf(OpenHABEquipment e)
        {
            foreach (var mS in Kinds)
            {
                if (point(e, mS[1]) is OpenHABItem mP)
                {
                    if (e.isClass(mS[0]) || mP.relates(mS[1]))
                    {
                        return mS;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The base constructor already calls this override before Point and mBat are set here, so
        /// the call at the end of this constructor is the one that reads them.
        /// </summary>
        public override void update()
        {
            onConsole?.Invoke($"{ID}: Updating HasBatteryLevel: {hasBatteryLevel}");
            base.update();
            if (!hasBatteryLevel)
            {
                return;
            }
            if (mBat?.number() is double mB)
            {
                // The value is rounded, then clamped to 0..100. For example, 104.6 gives 100 and
                // 57.4 gives 57.
                batteryLevel = (long)Math.Min(100, Math.Max(0, Math.Round(mB)));
            }
        }
    }
}
