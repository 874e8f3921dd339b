/*
 * Groups a root openHAB item with its associated point items and answers lookups over them. The
 * devices use Class and isClass to decide the category, and use point and points to find the items
 * they control. Both lookups return the first match in the order the points were supplied, so that
 * order decides which item wins when several qualify.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// openHAB equipment, i.e. a root metadata item with its associated item points.
    /// </summary>
    public class OpenHABEquipment
    {
        /// <summary>
        /// Creates <see cref="OpenHABEquipment"/> instance.
        /// </summary>
        public OpenHABEquipment(OpenHABItem root, IEnumerable<OpenHABItem> points)
        {
            Root = root;
            // Points is already initialized by its property initializer, so the supplied items are
            // appended to an empty list. A null sequence makes AddRange throw.
            Points.AddRange(points);
        }

        /// <summary>
        /// Root metadata item.
        /// </summary>
        public OpenHABItem Root { get; private set; }

        /// <summary>
        /// Associated item points.
        /// </summary>
        public List<OpenHABItem> Points { get; private set; } = new List<OpenHABItem>();

        /// <summary>
        /// Equipment semantic class that matches <c>Equipment.isClass(...)</c> i.e. <c>WindowCovering</c>.
        /// </summary>
        public string Class => Root.isEquipment == true ? Root.Semantic : String.Empty;

        /// <summary>
        /// Equipment name.
        /// </summary>
        public string Name => Root.Name;

        /// <summary>
        /// Equipment display label.
        /// </summary>
        public string Label => Root.DisplayName;

        /// <inheritdoc/>
        public override string ToString()
        {
            return Name + " [" + Label + "]" + " class: " + Class + ", points: " + string.Join(" ", Points.Select(x => x.Name)) + ".";
        }

        /// <summary>
        /// Returns true if it has class as <paramref name="part"/>, i.e. <see cref="Class"/>.
        /// </summary>
        public bool isClass(string part) => Root.isEquipment == true && Root.isClass(part);

        /// <summary>
        /// Gets a point, i.e. an associated device item that satisfies optional type/marker and property filters.
        /// </summary>
        public OpenHABItem point(string[] types, params string[] properties)
        {
            // Returns the first point that passes both the type and the marker filters, or null
            // when none does.
            return Points.FirstOrDefault(x => x.isType(types) && x.isMarked(properties));
        }

        /// <summary>
        /// Gets a point, i.e. an associated device item that satisfies optional type/marker and property filters.
        /// </summary>
        public OpenHABItem point(string type, params string[] properties)
        {
            // Wraps a single type in an array so both overloads share one filter.
            return point(new string[] { type }, properties);
        }

        /// <summary>
        /// Gets points, i.e. associated device items that satisfy optional type and property filters.
        /// </summary>
        public List<OpenHABItem> points(params string[] types)
        {
            // Keeps the order of Points and returns a new list each call.
            return Points.Where(x => x.isType(types)).ToList();
        }

        /// <summary>
        /// True if it has a point, i.e. an associated device item, that is named <paramref name="item"/>.
        /// </summary>
        public bool owns(string item) => Points.Any(x => x.Name == item);
    }
}
