/*
 * Presents a relay device as a non-dimmable light: the constructor copies the relay's identity and
 * polling settings, sync copies its name, on state and availability, and light commands are
 * forwarded to the relay.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        /// <summary>
        /// Relay that every command and state read goes to; set once, in the constructor.
        /// </summary>
        private SOLNOTECRelayDevice _relay;

        /// <summary>
        ///     Present a relay as a light
        /// </summary>
        /// <param name="relay"></param>
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            setRelay(relay);
            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;
            // Fixed at false, so only on and off are offered.
            isDimmable = false;
            isInitialized = true;
            onConsole = relay.onConsole;
            // Runs once so the light starts with the relay's state; later relay changes show only
            // when sync is called again.
            sync();
        }

        // ------------------------------------------------------------------ Relay
        /// <summary>
        ///     Linked Relay
        /// </summary>
        public SOLNOTECRelayDevice Relay
        {
            get
            {
                return _relay;
            }
        }
        private void setRelay(SOLNOTECRelayDevice b)
        {
            _relay = b;
        }

        public void sync()
        {
            onConsole?.Invoke($"{Relay.Name} On: {Relay.isOn}");
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn ? 1 : 0;
        }

        // ------------------------------------------------------------------ Commands
        /// <summary>
        ///     Send On Command
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke("setOn " + Name);
            Relay.setOn();
        }

        /// <summary>
        ///     Send Off Command
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke("setOff " + Name);
            Relay.setOff();
        }

        /// <summary>
        ///     Set Level (On if above zero)
        /// </summary>
        public override void setI()
        {
            onConsole?.Invoke($"{Name}.setLevel {I}");
            // Any positive level turns the relay on; for example 1 gives setOn, while 0 gives
            // setOff.
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        // ------------------------------------------------------------------ Base Device Override
        /// <summary>
        ///     Refresh
        /// </summary>
        public override void pollingUpdate()
        {
            onConsole?.Invoke("pollingUpdate " + Name);
            // The refresh goes to the relay; the light's own fields change only through sync.
            Relay.pollingUpdate();
        }
    }
}
