/*
 * Turns one item object from the hub's JSON into a typed snapshot: name, label, type split into
 * base type and dimension, state, update time, tags, groups, semantic class, numeric limits and
 * selectable options. parse builds a new instance, and take later copies only state, label and
 * date from a freshly parsed copy into a long-lived one. The light and lock wrappers then query it
 * through isType, relates, isClass, number, unit, hsb and isOn. State is the only member guarded
 * by a lock, so it can be read and replaced from different threads; the other fields are set
 * during parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
    public class OpenHABItem {
        public OpenHABItem() { }
        public string Name {
            get { return mName; }
            private set { mName = value; }
        }
        public string Label {
            get { return mLabel; }
            private set { mLabel = value; }
        }
        public string Type {
            get { return mType; }
            private set { mType = value; }
        }
        public string BaseType {
            get { return mBaseType; }
            private set { mBaseType = value; }
        }
        public string Dimension {
            get { return mDimension; }
            private set { mDimension = value; }
        }
        public string Semantic {
            get { return mSemantic; }
            private set { mSemantic = value; }
        }
        public string Property {
            get { return mProperty; }
            private set { mProperty = value; }
        }
        public string PointOf {
            get { return mPointOf; }
            private set { mPointOf = value; }
        }
        public string Unit {
            get { return mUnit; }
            private set { mUnit = value; }
        }
        public bool ReadOnly {
            get { return mReadOnly; }
            private set { mReadOnly = value; }
        }
        public double? Min {
            get { return mMin; }
            private set { mMin = value; }
        }
        public double? Max {
            get { return mMax; }
            private set { mMax = value; }
        }
        public double Step {
            get { return mStep; }
            private set { mStep = value; }
        }
        public HashSet<string> Tags {
            get { return mTags; }
            private set { mTags = value; }
        }
        public List<string> Groups {
            get { return mGroups; }
            private set { mGroups = value; }
        }
        public List<KeyValuePair<string, string>> Options {
            get { return mOptions; }
            private set { mOptions = value; }
        }
        public DateTime Date {
            get { return mDate; }
            set { mDate = value; }
        }
        public string DisplayName {
            // Falls back to the item name when the label is empty, which is how text() represents
            // a missing label.
            get { return !string.IsNullOrEmpty(Label) ? Label : Name; }
        }
        public bool isGroup {
            get { return BaseType == "Group"; }
        }
        public bool isEquipment {
            // Semantic is never null because its field starts empty and text() never returns null,
            // so items without semantics are simply neither equipment nor point.
            get { return Semantic.StartsWith("Equipment"); }
        }
        public bool isPoint {
            get { return Semantic.StartsWith("Point"); }
        }
        public override string ToString() {
            return Name + "|" + DisplayName + "," + Type + "," + Semantic + "," + Property + "," + State;
        }
        /// <summary>
        /// Returns null for a null object or one whose name is missing or empty, so callers must
        /// skip null results. A type such as "Number:Temperature" splits at the first colon into
        /// BaseType "Number" and Dimension "Temperature"; "Switch" keeps BaseType "Switch" and an
        /// empty Dimension.
        /// </summary>
        public static OpenHABItem parse(JObject o) {
            if (o == null)
                return null;
            var name = text(o["name"]);
            if (name == string.Empty)
                return null;
            var type = text(o["type"]);
            var r = new OpenHABItem {
                Name = name,
                Label = text(o["label"]),
                Type = type,
                BaseType = type.Contains(":") ? type.Substring(0, type.IndexOf(':')) : type,
                Dimension = type.Contains(":") ? type.Substring(type.IndexOf(':') + 1) : string.Empty,
                Unit = text(o["unitSymbol"]),
                Date = DateTime.Now
            };
            // Date starts as the parse time and is replaced only when lastStateUpdate is a
            // positive number, read as milliseconds since the Unix epoch and converted to local
            // time.
            r.setState(text(o["state"]));
            var d = number(o["lastStateUpdate"]);
            if (d.HasValue && d.Value > 0)
                r.Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(d.Value).ToLocalTime();
            if (o["tags"] is JArray tags)
                foreach (var v in tags) r.Tags.Add(v.ToString());
            if (o["groupNames"] is JArray grp)
                foreach (var v in grp) r.Groups.Add(v.ToString());
            var s = o["metadata"]?["semantics"];
            if (s != null) {
                r.Semantic = text(s["value"]);
                r.Property = text(s["properties"]?["class"]);
                r.PointOf = text(s["properties"]?["isPointOf"]);
            }
            var cfg = o["stateDescription"] as JObject;
            if (cfg != null) {
                // ReadOnly is true only for a JSON boolean true; a string "true" or a missing key
                // gives false.
                r.ReadOnly = cfg["readOnly"] != null && cfg["readOnly"].Type == JTokenType.Boolean && (bool)cfg["readOnly"];
                r.Min = number(cfg["minimum"]);
                r.Max = number(cfg["maximum"]);
                r.Step = number(cfg["step"]) ?? 0;
                options(cfg["options"] as JArray, "value", r.Options);
            }
            // Command options are used only when the state description gave no options, so the two
            // lists are never merged.
            if (r.Options.Count == 0)
                options(o["commandDescription"]?["commandOptions"] as JArray, "command", r.Options);
            return r;
        }
        /// <summary>
        /// Entries whose key field is missing or empty are skipped, and an entry without a label
        /// uses its key as the label.
        /// </summary>
        static void options(JArray a, string keyField, List<KeyValuePair<string, string>> o) {
            if (a == null)
                return;
            foreach (var t in a) {
                var key = text(t[keyField]);
                if (key == string.Empty)
                    continue;
                var label = text(t["label"]);
                o.Add(new KeyValuePair<string, string>(key, label == string.Empty ? key : label));
            }
        }
        /// <summary>
        /// Never returns null: a missing token or a JSON null both become an empty string, which
        /// the rest of the class tests against.
        /// </summary>
        static string text(JToken t) {
            return t == null || t.Type == JTokenType.Null ? string.Empty : t.ToString();
        }
        /// <summary>
        /// Numeric tokens are converted directly; anything else is parsed as text with the
        /// invariant culture, so "12.5" gives 12.5 while "12,5" or an empty value gives null.
        /// </summary>
        static double? number(JToken t) {
            if (t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float))
                return (double)t;
            var s = text(t);
            double v;
            return s != string.Empty && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (double?)null;
        }
        public string State {
            get { lock (lck) return mState; }
        }
        /// <summary>
        /// Empty, "NULL" and "UNDEF" are all stored as null, so every reader only has to test State
        /// for null to mean no known state.
        /// </summary>
        public void setState(string value) {
            lock (lck)
                mState = string.IsNullOrEmpty(value) || value == "NULL" || value == "UNDEF" ? null : value;
        }
        /// <summary>
        /// Only state, label and date are refreshed; type, semantics, tags, groups, limits and
        /// options keep the values from the first parse.
        /// </summary>
        public void take(OpenHABItem other) {
            if (other == null)
                return;
            setState(other.State);
            Label = other.Label;
            Date = other.Date;
        }
        /// <summary>
        /// Compares against BaseType, or against the whole Type for a type given with a
        /// dimension: isType("Number") matches "Number:Temperature", and
        /// isType("Number:Temperature") matches only that.
        /// </summary>
        public bool isType(params string[] types) {
            return Array.Exists(types, x => x == BaseType || x == Type);
        }
        /// <summary>
        /// Property "Property_Light" or any value ending in "_Light" matches relates("Light"), as
        /// does a tag "light", since the tag set ignores case.
        /// </summary>
        public bool relates(params string[] properties) {
            foreach (var v in properties) {
                if (Property == "Property_" + v || Property.EndsWith("_" + v))
                    return true;
                if (Tags.Contains(v))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Matches whole segments only: for "Point_Control_Switch", isClass("Control") is true but
        /// isClass("Cont") is false.
        /// </summary>
        public bool isClass(string part) {
            return Array.Exists(Semantic.Split('_'), x => x == part);
        }
        /// <summary>
        /// True with no markers, else when one of the markers is among the item's tags.
        /// </summary>
        public bool isMarked(params string[] markers) {
            return markers.Length == 0 || Array.Exists(markers, x => Tags.Contains(x));
        }
        /// <summary>
        /// Whether the item is linked to one of the words, that is, its name is the word or ends
        /// with "_" and the word, ignoring case: "Node5_sensor_temperature" is linked to
        /// "sensor_temperature".
        /// </summary>
        public bool isLink(params string[] words) {
            return Array.Exists(words, x => string.Equals(Name, x, StringComparison.OrdinalIgnoreCase) ||
                                            Name.EndsWith("_" + x, StringComparison.OrdinalIgnoreCase));
        }
        public DateTime LastSeen() {
            return Date;
        }
        public bool named(string word) {
            return DisplayName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   Name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Reads only the leading numeric prefix, so "21.5 °C" gives 21.5 and "ON" gives null
        /// because no character qualifies. A plus sign is accepted only after the first character,
        /// for exponents such as "1e+3".
        /// </summary>
        public double? number() {
            var s = State;
            if (s == null)
                return null;
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-' || s[i] == 'E' || s[i] == 'e' || (i > 0 && s[i] == '+')))
                i++;
            return i > 0 && double.TryParse(s.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        }
        /// <summary>
        /// Takes the text after the first space as the unit, so "21.5 °C" gives "°C"; a state
        /// without a space falls back to the unit symbol from parse.
        /// </summary>
        public string unit() {
            var s = State;
            if (s == null)
                return Unit;
            var i = s.IndexOf(' ');
            return i > 0 ? s.Substring(i + 1).Trim() : Unit;
        }
        public bool isOn {
            // "0" or "0 %" count as off, and any state with a positive numeric prefix counts as
            // on; a colour state counts by its brightness.
            get { return State == "ON" || State == "OPEN" || (hsb()?[2] ?? number() ?? 0) > 0; }
        }
        /// <summary>
        /// Needs exactly three comma-separated invariant-culture numbers, such as "120,50,80"; any
        /// other shape or a failed parse returns null instead of a partial array.
        /// </summary>
        public double[] hsb() {
            var s = State;
            if (s == null)
                return null;
            var parts = s.Split(',');
            if (parts.Length != 3)
                return null;
            var v = new double[3];
            for (int i = 0; i < 3; i++) {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return null;
            }
            return v;
        }

        /// <summary>
        /// Empty-string defaults let callers call StartsWith, Split and EndsWith on these values
        /// without null checks.
        /// </summary>
        string mName = string.Empty,
               mLabel = string.Empty,
               mType = string.Empty,
               mBaseType = string.Empty,
               mDimension = string.Empty,
               mSemantic = string.Empty,
               mProperty = string.Empty,
               mPointOf = string.Empty,
               mUnit = string.Empty;
        bool mReadOnly;
        double? mMin, mMax;
        double mStep;
        string mState;
        /// <summary>
        /// Tags are matched case-insensitively, and adding a duplicate tag has no effect.
        /// </summary>
        HashSet<string> mTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> mGroups = new List<string>();
        List<KeyValuePair<string, string>> mOptions = new List<KeyValuePair<string, string>>();
        DateTime mDate = DateTime.MinValue;
        readonly object lck = new object();
    }
}
