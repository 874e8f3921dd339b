/*
 * The values a paired device shows the host's user, by name, as text. setLive stores a value and,
 * when it changed, tells onChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Base
{
    public class CPLLCSDKLiveValues
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        ///     Called with the name and new text of each value that changed
        /// </summary>
        public Action<string, string> onChanged;

        /// <summary>
        ///     A copy of the values
        /// </summary>
        public Dictionary<string, string> Values
        {
            get
            {
                lock (_values)
                {
                    return new Dictionary<string, string>(_values);
                }
            }
        }

        public void setLive(string name, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            lock (_values)
            {
                string old;
                if (_values.TryGetValue(name, out old) && old == text)
                {
                    return;
                }
                _values[name] = text;
            }
            onChanged?.Invoke(name, text);
        }
    }
}
