using System;

namespace LanteVio
{
    /// <summary>
    /// Owns a libVLC media player handle. It attaches the video output to a native window and
    /// starts or stops playback, and it releases the handle on Dispose.
    /// </summary>
    public class VlcPlayer : IDisposable
    {
        private IntPtr _Handle;
        /// <summary>
        /// Tracks only which of Play or Stop was called last, not the real playback state. Repeated
        /// Play or Stop calls do nothing.
        /// </summary>
        private bool IsRunning = false;
        public VlcPlayer(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                throw new ArgumentException();
            _Handle = handle;
        }

        public void Dispose()
        {
            VLC.libvlc_media_player_release(_Handle);
        }
        /// <summary>
        /// Internal so that VlcInstance.SetVolume can reach the native player.
        /// </summary>
        internal IntPtr Handle { get { return _Handle; } }
        public IntPtr HWnd { set { VLC.libvlc_media_player_set_hwnd(_Handle, value); } }
        public uint XWnd { set { VLC.libvlc_media_player_set_xwindow(_Handle, value); } }
        /// <summary>
        /// On Linux the handle is treated as an X window id, and on other platforms as a window
        /// handle.
        /// </summary>
        public void SetControl(IntPtr handle)
        {
            if (Common.IsLinux)
                XWnd = (uint)handle.ToInt32();
            else
                HWnd = handle;
        }



        /// <summary>
        /// Does nothing unless Play was called since the last Stop.
        /// </summary>
        public void Stop()
        {
            if (IsRunning == true)
            {
                VLC.libvlc_media_player_stop(_Handle);
                IsRunning = false;
            }
        }
        public void Play()
        {
            if (IsRunning == false)
            {
                VLC.libvlc_media_player_play(_Handle);
                IsRunning = true;
            }
        }
    }
}
