/*
 * Wraps one player equipment as a media player device. The constructor picks the player point and
 * up to three metadata points; update then maps the player's state string to playing, paused or
 * stopped and copies the metadata texts. Transport methods send state strings through
 * Owner.command to the player point, so the device shows a change only when a later update reads
 * the new state back.
 */
using SOLNOTEC.BaseClass;

using System;
using System.Linq;



namespace SOLNOTEC.Devices
{
    public class OpenHABMedia : SOLNOTECMediaPlayerDevice, IOpenHABDevice
    {
        public string DeviceId => ID;


        public SOLNOTECOpenHAB Owner { get; private set; }
        private void setOwner(SOLNOTECOpenHAB b) => Owner = b;

        public OpenHABEquipment Equipment { get; private set; }
        private void setEquipment(OpenHABEquipment b) => Equipment = b;

        public SOLNOTECBaseDevice Device => this;


        public OpenHABItem Player { get; private set; }
        private void setPlayer(OpenHABItem b) => Player = b;


        /// <summary>
        /// Metadata points are picked from the cMeta group by link or relation. Any of them may
        /// stay null, and update then shows an empty text for it.
        /// </summary>
        private OpenHABItem mShow, mGroup, mIcon;
        public OpenHABMedia(SOLNOTECOpenHAB owner, OpenHABEquipment e)
        {
            setOwner(owner);
            setEquipment(e);

            OpenHABDevice.establish(this, owner, e);
            // Player stays null when the equipment has no cPlayer point; isMedia tests that same
            // point.
            setPlayer(e.point(cPlayer));
            var mM = e.points(cMeta);
            mShow = mM.FirstOrDefault(b => b.isLink(iShow) || b.relates(iShow));
            mGroup = mM.FirstOrDefault(b => b.isLink(iGroup) || b.relates(iGroup));
            mIcon = mM.FirstOrDefault(b => b.isLink(iIcon) || b.relates(iIcon));

            canControl = true;
            hasPlay = true;
            hasPause = true;
            hasStop = false;
            hasNext = true;
            hasPrevious = true;
            // update must run after the points are chosen, since it reads Player and the three
            // metadata points.
            update();
            isInitialized = true;
        }


        public override string ToString() => $"{GetType().Name}> ID: {ID} Name: {Name} State: {state} Media: {title} Avail: {isAvailable}";



        public static bool isMedia(OpenHABEquipment e) => e.point(cPlayer) != null;


        public void update()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Updating...");
            try
            {
                OpenHABDevice.available(this, Owner);
                // Takes the latest LastSeen over all points; an equipment with no points reports
                // the current time.
                lastSeen = Equipment.Points.Select(b => b.LastSeen()).DefaultIfEmpty(DateTime.Now).Max();

                // A null player or null state becomes an empty string and ends up stopped, as does
                // any value other than cPlaying or cPaused.
                switch (Player?.State ?? string.Empty)
                {
                    case cPlaying:
                        state = SOLNOTECMediaPlayerState.playing;
                        break;
                    case cPaused:
                        state = SOLNOTECMediaPlayerState.paused;
                        break;
                    default:
                        state = SOLNOTECMediaPlayerState.stopped;
                        break;
                }

                // When stopped, all texts are cleared and kind is none even if the metadata points
                // still hold values. Otherwise kind is music only when title is non-empty.
                var mClear = state == SOLNOTECMediaPlayerState.stopped;
                title = mClear ? string.Empty : (mShow?.State ?? string.Empty);
                show = mClear ? string.Empty : (mGroup?.State ?? string.Empty);
                album = mClear ? string.Empty : (mIcon?.State ?? string.Empty);
                kind = mClear ? SOLNOTECMediaKind.none : (title != string.Empty) ? SOLNOTECMediaKind.music : SOLNOTECMediaKind.unknown;
            }
            catch (Exception e)
            {
                onException?.Invoke($"{GetType().Name}> {ID}: Updating...", e);
            }
        }
        public override void setPlay()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Play");
            Owner.command(this, Player, cPlaying);
        }
        public override void setPause()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Pause");
            Owner.command(this, Player, cPaused);
        }
        public override void setStop()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Stop");
            Owner.command(this, Player, cPaused);
        }
        public override void setNext()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Next");
            Owner.command(this, Player, cNext);
        }
        public override void setPrevious()
        {
            onConsole?.Invoke($"{GetType().Name}> {ID}: Previous");
            Owner.command(this, Player, cPrevious);
        }
    }
}
