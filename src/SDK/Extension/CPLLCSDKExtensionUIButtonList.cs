/*
 * A list of buttons shown as a live value: the button texts, clipped to a length, joined by "|".
 * The interlock list also shows which one of them, its mode, is current.
 */
using System.Linq;
using SOLNOTEC.SDK.Base;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly CPLLCSDKLiveValues _live;
        protected readonly string _item;
        private readonly int _length;

        /// <param name="live">Where the list is shown</param>
        /// <param name="label">Text of the buttons, numbered</param>
        /// <param name="length">Longest text shown</param>
        /// <param name="item">Name of the live value</param>
        /// <param name="number">Number of buttons</param>
        public CPLLCSDKExtensionUIButtonList(CPLLCSDKLiveValues live, string label, int length, string item, int number)
        {
            _live = live;
            _item = item;
            _length = length;
            Buttons = Enumerable.Range(1, number).Select(i => clip(label + " " + i)).ToArray();
            _live.setLive(_item, string.Join("|", Buttons));
        }

        public string[] Buttons { get; private set; }

        protected string clip(string text)
        {
            return text.Length > _length ? text.Substring(0, _length) : text;
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKLiveValues live, string label, int length, string item, int number)
            : base(live, label, length, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = clip(mode ?? string.Empty);
            _live.setLive(_item + "Current", Current);
        }
    }
}
