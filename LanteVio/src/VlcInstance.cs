/*
 * Wraps a libVLC instance handle and creates media objects from URLs or file paths. The handle is
 * released on Dispose. The static helpers build an instance with no interface and no config file,
 * and share one lazily created instance for creating media from a location.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteVio
{
    public class VlcInstance : IDisposable
    {
        private IntPtr _Handle;
        public VlcInstance()
            : this(null)
        { }
        /// <summary>
        /// A null args array is passed to libVLC as zero arguments.
        /// </summary>
        public VlcInstance(params string[] args)
        {
            if (args == null)
                _Handle = VLC.libvlc_new(0, null);
            else
                _Handle = VLC.libvlc_new(args.Length, args);
            // A zero handle means libVLC could not start, so construction fails instead of keeping
            // an unusable instance.
            if (_Handle == IntPtr.Zero)
                throw new Exception("unable to initialize vlc");
        }
        public VlcMedia CreateMediaFromLocation(Uri location)
        {
            return CreateMediaFromLocation(location.ToString());
        }
        public VlcMedia CreateMediaFromLocation(string location)
        {
            // libVLC takes location strings as NUL-terminated UTF-8 bytes.
            IntPtr handle = VLC.libvlc_media_new_location(_Handle, Encoding.UTF8.GetBytes(location.ToString() + "\0"));
            return new VlcMedia(handle);
        }
        public VlcMedia CreateMediaFromPath(string path)
        {
            // The path is passed as NUL-terminated UTF-8, the same as locations.
            IntPtr handle = VLC.libvlc_media_new_path(_Handle, Encoding.UTF8.GetBytes(path + "\0"));
            return new VlcMedia(handle);
        }
        /// <summary>
        /// Acts on the player's native handle directly and does not depend on this instance.
        /// </summary>
        public void SetVolume(VlcPlayer player, int volume)
        {
            VLC.libvlc_audio_set_volume(player.Handle, volume);
        }


        public void Dispose()
        {
            VLC.libvlc_release(_Handle);
        }
        #region static methods
        /// <summary>
        /// "-I dummy" selects no user interface and "--ignore-config" skips the user's saved
        /// settings. The additional arguments come after these.
        /// </summary>
        public static VlcInstance CreateRaw(params string[] additional)
        {
            List<string> args = new List<string>(new string[]{
                    "-I", "dummy",
                    "--ignore-config"});
            args.AddRange(additional);
            return new VlcInstance(args.ToArray());
        }
        /// <summary>
        /// Shared by CreateMediaFromLocationRaw and created on first use.
        /// </summary>
        private static VlcInstance _Instance = null;
        public static VlcMedia CreateMediaFromLocationRaw(Uri location)
        {
            if (_Instance == null)
                _Instance = VlcInstance.CreateRaw();
            return _Instance.CreateMediaFromLocation(location);
        }
        #endregion
    }
}
