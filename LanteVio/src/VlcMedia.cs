/*
 * Owns a libVLC media handle. It can set per-media options and create a player for the media, and
 * it releases the handle on Dispose.
 */
using System;
using System.Text;

namespace LanteVio
{
    public class VlcMedia : IDisposable
    {
        private IntPtr _Handle;

        /// <summary>
        /// A zero handle is rejected, so a failed media creation in VlcInstance throws here.
        /// </summary>
        public VlcMedia(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                throw new ArgumentException();
            _Handle = handle;
        }
        public VlcPlayer CreatePlayer()
        {
            return new VlcPlayer(
                VLC.libvlc_media_player_new_from_media(_Handle));
        }

        /// <summary>
        /// Options are passed as NUL-terminated UTF-8 strings.
        /// </summary>
        public void AddOption(string option)
        {
            VLC.libvlc_media_add_option(_Handle, Encoding.UTF8.GetBytes(option + "\0"));
        }
        public void SetInputRepeat(int value)
        {
            // For example, a value of 3 adds the option ":input-repeat=3".
            AddOption(":input-repeat=" + value);
        }
        public void SetNetworkCaching(int value)
        {
            AddOption(":network-caching=" + value);
        }



        public void Dispose()
        {
            VLC.libvlc_media_release(_Handle);
        }
    }
}
