/*
 * Holds one command bound for openHAB, either a value for a named item or a rule to run, and
 * renders it as text.
 */
namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A command sent to openHAB, i.e. an item value or a rule to run.
    /// </summary>
    public class OpenHABCommand
    {
        /// <summary>
        /// Target item name.
        /// </summary>
        public string item { get; set; }

        /// <summary>
        /// Command value.
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Rule to run.
        /// </summary>
        public string rule { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Only a null rule shows the item and value; any rule, even an empty one, shows the
            // rule instead.
            if (rule == null) return item + ": " + value;

            return "rule: " + rule;
        }
    }
}
