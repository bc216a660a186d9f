/*
 * Declares P/Invoke entry points into the native libvlc library, all using the C calling
 * convention. They cover creating an instance, opening media by location or path, and driving a
 * player built from a media handle. Handles are raw IntPtr values the caller holds. Each new call
 * pairs with its own release call.
 */
namespace LanteVio
{
using System;
using System.Runtime.InteropServices;

public static class VLC
{
	/// <summary>
	/// Both return libvlc's own string, which must not be freed: read it with
	/// Marshal.PtrToStringAnsi. The error message is zero when no error is set.
	/// </summary>
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_errmsg();
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_get_version();
	/// <summary>
	/// argv is marshalled as an array of ANSI C strings, and argc gives its length.
	/// </summary>
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_new(int argc, [MarshalAs(UnmanagedType.LPArray,ArraySubType=UnmanagedType.LPStr)] string[] argv);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_release(IntPtr instance);
	/// <summary>
	/// Strings are passed as raw bytes, so the caller chooses the encoding. The bytes must end with
	/// a zero, because libvlc reads them as C strings.
	/// </summary>
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_new_location(IntPtr instance,byte[] psz_mrl);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_new_path(IntPtr instance,byte[] path);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_add_option(IntPtr media,byte[] option);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_release(IntPtr media);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_release(IntPtr player);
	/// <summary>
	/// set_hwnd takes a Windows window handle and set_xwindow an X11 window id, naming where video
	/// is drawn.
	/// </summary>
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_hwnd(IntPtr player,IntPtr drawable);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_xwindow(IntPtr player,uint drawable);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_play(IntPtr player);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_pause(IntPtr player);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern void libvlc_media_player_stop(IntPtr player);
	[DllImport ("libvlc",CallingConvention=CallingConvention.Cdecl)] public static extern int libvlc_audio_set_volume(IntPtr player,int volume);
}
}
