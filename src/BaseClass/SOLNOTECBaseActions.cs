/*
 * The base of a connector to a device server: where it is, what it is, its temperature scale and
 * link state, and the callbacks through which it reports errors, bad addresses or tokens, new and
 * updated devices, and the end of a pass that announced new devices.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    /// <summary>
    /// A connector to a device server.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public bool isCentigrade { get; set; } = true;

        /// <summary>
        /// Set once the server has accepted the connector; Dispose clears it.
        /// </summary>
        public bool isLinked { get; set; }

        public virtual bool isOnline
        {
            get { return isLinked; }
        }

        public Action<string> onError;
        public Action onInvalidIP;
        public Action onInvalidToken;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onEnd;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public virtual void Dispose()
        {
            isLinked = false;
        }
    }
}
