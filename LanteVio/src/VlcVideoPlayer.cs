/*
 * Plays one location at a time into a given native window. It owns a libVLC instance for its whole
 * lifetime and a media and player pair per call to Play.
 */
using System;

namespace LanteVio
{
    public class VlcVideoPlayer : IDisposable
    {
        private VlcInstance _Vlc;
        private VlcMedia _Media;
        private VlcPlayer _Player;
        private IntPtr _Control;
        public VlcVideoPlayer(IntPtr control)
        {
            _Control = control;
            // Starts libVLC without an interface, title overlay, subtitle autodetection,
            // statistics or frame skipping, and without turning off the screensaver.
            _Vlc = new VlcInstance("-I", "dummy", "--no-video-title-show", "--no-sub-autodetect-file", "--no-stats", "--no-skip-frames", "--no-disable-screensaver");
        }
        public void Play(string location)
        {
            // Whatever was playing before is stopped and released before the new media and player
            // are created.
            Stop();
            _Media = _Vlc.CreateMediaFromLocation(location);
            _Player = _Media.CreatePlayer();
            _Player.SetControl(_Control);
            _Player.Play();
        }
        /// <summary>
        /// The player is stopped and released before its media, and both fields are cleared so that
        /// Stop can be called again safely.
        /// </summary>
        public void Stop()
        {
            if (_Player != null)
            {
                _Player.Stop();
                _Player.Dispose();
                _Player = null;
            }
            if (_Media != null)
            {
                _Media.Dispose();
                _Media = null;
            }
        }

        /// <summary>
        /// Playback objects are released before the instance that created them.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _Vlc.Dispose();
        }
    }
}
