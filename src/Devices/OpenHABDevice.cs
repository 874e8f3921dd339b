/*
 * Shared helpers used by the openHAB devices to set identity and availability and to format
 * labels, command numbers and temperatures. They are stateless, and each device calls them from
 * its own constructor or update.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Globalization;
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// openHAB device services.
    /// </summary>
    public static class OpenHABDevice
    {
        /// <summary>
        /// Establishes device identity.
        /// </summary>
        public static void establish(SOLNOTECBaseDevice device, SOLNOTECOpenHAB owner, OpenHABEquipment e)
        {
            device.ID = e.Name;
            device.Name = e.Label;
            // Every device inherits the owner's address, so all devices from one hub share it.
            device.Address = owner.Address;
            device.Manufacturer = "openHAB";
            device.Model = model(e);
            // Polling is disabled, so state changes only when a device's update() is called.
            device.hasPolling = false;
        }

        /// <summary>
        /// Returns the model that names equipment type, i.e. the last part of the Semantic class.
        /// </summary>
        public static string model(OpenHABEquipment e)
        {
            // A root that is not an equipment has an empty Class, so its item type names the model
            // instead.
            if (e.Class == string.Empty) return e.Root.Type;

            var parts = e.Class.Split('_');

            // The text after the last underscore is used; for example, A_B gives B, and a class
            // without underscores is returned whole.
            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Updates item availability.
        /// </summary>
        public static void available(SOLNOTECBaseDevice device, SOLNOTECOpenHAB owner)
        {
            device.isAvailable = owner.isOnline;
        }

        /// <summary>
        /// Returns item display label.
        /// </summary>
        public static string label(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Underscores and hyphens become spaces, and the text is lowercased before title
            // casing, so living_room-light becomes Living Room Light.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('_', ' ').Replace('-', ' ').ToLowerInvariant());
        }

        /// <summary>
        /// Formats a number for an openHAB command.
        /// </summary>
        public static string number(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns item state in the wanted temperature scale.
        /// </summary>
        public static double? temperature(OpenHABItem item, bool centigrade)
        {
            var v = item?.number();

            if (v == null) return null;

            var u = item.unit();

            // Converts only between °F and °C, rounded to one decimal; 68 °F gives 20.0. Any other
            // unit is returned unchanged.
            if (centigrade && u == "°F") return Math.Round(((double)v - 32d) * 5d / 9d, 1);
            if (!centigrade && u == "°C") return Math.Round((double)v * 9d / 5d + 32d, 1);

            return v;
        }
    }
}
