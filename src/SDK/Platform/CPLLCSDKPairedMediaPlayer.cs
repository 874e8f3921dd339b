/*
 * Pairs a media player: play, pause, stop, next and previous, where it can be controlled, as
 * actions that call the player's own commands, with its state and what it plays as live values.
 */
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedMediaPlayer : CPLLCSDKPlatformExtension
    {
        private SOLNOTECMediaPlayerDevice _player;

        private SOLNOTECMediaPlayerDevice getPlayer()
        {
            return _player;
        }

        private void setPlayer(SOLNOTECMediaPlayerDevice b)
        {
            _player = b;
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="owner">Device Source</param>
        /// <param name="device">Device</param>
        /// <param name="testing">Is Testing</param>
        public CPLLCSDKPairedMediaPlayer(CPLLCSDKPlatform owner, SOLNOTECMediaPlayerDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setPlayer(device);
            Base = this;
            Entity = this;
            _module = nameof(CPLLCSDKPairedMediaPlayer);
            isTesting = testing;
            Settings.isTesting = testing;
#pragma warning disable CS0618
            UxCategory = DeviceUxCategory.MediaPlayer;
#pragma warning restore CS0618
            Settings.ui = "MediaPlayer";
            Settings.hasActions = device.canControl;

            // The transport is offered whole to a player that can be controlled.
            if (device.canControl)
            {
                addAction("play", v => getPlayer().setPlay());
                addAction("pause", v => getPlayer().setPause());
                addAction("stop", v => getPlayer().setStop());
                addAction("next", v => getPlayer().setNext());
                addAction("previous", v => getPlayer().setPrevious());
            }
        }

        public override string ToString()
        {
            return "MediaPlayer:" + getPlayer().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + getPlayer().Name + "::" + sFinishing);
            setPlayer((SOLNOTECMediaPlayerDevice)device);
        }

        public override void Update()
        {
            SOLNOTECMediaPlayerDevice player = getPlayer();
            liveValues.setLive("online", player.isAvailable);
            liveValues.setLive("state", player.state);
            liveValues.setLive("kind", player.kind);
            liveValues.setLive("title", player.title);
            liveValues.setLive("show", player.show);
            liveValues.setLive("album", player.album);
        }
    }
}
