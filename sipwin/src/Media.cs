/*
 * Drives one VLC instance for the ringtone, video display and two-way call audio, each held in its
 * own player field. Every Start method first stops the player it replaces, and Dispose stops all
 * players before releasing the instance. Video comes from a URL or from an SDP description written
 * to a temporary file. Call audio is received directly by VLC, while the microphone is captured,
 * transcoded and streamed over RTP to a local port that is also handed to an RTPResampler along
 * with the remote endpoint.
 */
using System;
using System.Linq;
using LanteVio;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using LanteVio.Protocols.SDP;

namespace sipwin
{
    /// <summary>
    /// Encapsulates audio and video playback
    /// </summary>
    public class Media : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the Media class
        /// </summary>
        public Media(Control videoControl, Settings settings)
        {
            _Settings = settings;
            _VideoControl = videoControl;
            // Instance options: dummy interface, no title overlay on video, no subtitle file
            // search, no statistics, and the screensaver left enabled.
            _Instance = new VlcInstance(new string[] { "-I", "dummy", "--no-video-title-show", "--no-sub-autodetect-file",
                "--no-stats", "--no-disable-screensaver"});
        }

        public void StartRingtone()
        {
            StartRingtone(_Settings.SelectedSound, true);
        }

        public void StartRingtone(string soundName, bool repeat)
        {
            StopRingtone();
            VlcMedia media = _Instance.CreateMediaFromLocation(new Uri("file://" + Resources.GetSoundFileName(soundName), UriKind.Absolute));
            // Asks for 100 repeats of the sound.
            if (repeat) media.SetInputRepeat(100);
            _RingtonePlayer = media.CreatePlayer();
            _RingtonePlayer.Play();
        }

        /// <summary>
        /// stops the ringer sound
        /// </summary>
        public void StopRingtone()
        {
            if (_RingtonePlayer != null)
            {
                _RingtonePlayer.Stop();
                _RingtonePlayer.Dispose();
                _RingtonePlayer = null;
            }
        }

        public void StartSdpMedia(SDPPacket sdp)
        {
            // Stopped here rather than inside StartVideo, because StopVideo deletes _SDPFile and
            // would remove the file written next.
            StopVideo();

            // Each call gets a new GUID file name; StopVideo deletes the file when the video
            // stops.
            _SDPFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".sdp";
            System.IO.File.WriteAllText(_SDPFile, sdp.ToString());

            StartVideo(new Uri(_SDPFile, UriKind.Absolute), false);
        }

        /// <summary>
        /// Start video playback
        /// </summary>
        public void StartVideo(Uri location)
        {
            StartVideo(location, true);
        }

        private void StartVideo(Uri location, bool stopVideoFirst)
        {
            if (stopVideoFirst) StopVideo();

            VlcMedia media = _Instance.CreateMediaFromLocation(location);
            // Video buffers 700 ms, against 200 ms for call audio.
            media.SetNetworkCaching(_VideoCache);
            _VideoPlayer = media.CreatePlayer();
            SetControl();
            _VideoPlayer.Play();
        }

        private void SetControl()
        {
            // The handle is read on the UI thread. From another thread the call is posted there
            // with BeginInvoke, and this method returns without waiting.
            if (_VideoControl.InvokeRequired)
            {
                _VideoControl.BeginInvoke(new SetControlDelegate(SetControl));
                return;
            }

            _VideoPlayer.SetControl(_VideoControl.Handle);
        }

        /// <summary>
        /// Repeats video from start
        /// </summary>
        public void RestartVideo()
        {
            // Plays the current player again and does nothing when no video is loaded.
            if (_VideoPlayer != null) _VideoPlayer.Play();
        }

        /// <summary>
        /// Stop video playback
        /// </summary>
        public void StopVideo()
        {
            // A call ended by the gateway stops the video on the SIP thread while CancelCall may
            // stop it on the UI thread: only the one that takes the player stops it.
            VlcPlayer player = Interlocked.Exchange(ref _VideoPlayer, null);
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }

            if (_SDPFile != null)
            {
                // Only a file written by StartSdpMedia is deleted here.
                File.Delete(_SDPFile);
                _SDPFile = null;
            }
        }

        /// <summary>
        /// Start sending and receiving an audio stream
        /// </summary>
        public void StartAudioStream(IPAddress remoteAddress, int remotePort, string localAddress, int localPort)
        {
            StopAudioStream();

            // The ringtone may already be stopped, e.g. by minimising the window.
            StopRingtone();

            VlcMedia media = _Instance.CreateMediaFromLocation("rtp://:" + localPort);
            media.SetNetworkCaching(_AudioCache);
            _RecieveAudioPlayer = media.CreatePlayer();

            int receivePort = 34853;
            _Resampler = new RTPResampler(receivePort, new IPEndPoint(remoteAddress, remotePort), Common.IsLinux, localPort);

            // Linux captures from the ALSA device in stereo, and Windows captures from DirectShow
            // in mono with no video device. Both transcode to 16-bit PCM at 8000 Hz.
            if (Common.IsLinux)
            {
                VlcMedia mediaSend = _Instance.CreateMediaFromLocation("alsa://plughw:0,0");
                mediaSend.AddOption(":sout=#transcode{acodec=s16l,samplerate=8000,channels=2}:rtp{dst=127.0.0.1,port-audio=" + receivePort + "}");
                _SendAudioPlayer = mediaSend.CreatePlayer();
            }
            else
            {
                VlcMedia mediaSend = _Instance.CreateMediaFromLocation("dshow://");
                mediaSend.AddOption(":sout=#transcode{acodec=s16l,samplerate=8000,channels=1}:rtp{dst=127.0.0.1,port-audio=" + receivePort + "}");
                mediaSend.AddOption(":dshow-vdev=none");
                mediaSend.AddOption(":dshow-adev=");
                mediaSend.AddOption(":live-caching=0");
                _SendAudioPlayer = mediaSend.CreatePlayer();
            }

            _RecieveAudioPlayer.Play();
            _SendAudioPlayer.Play();
        }



        /// <summary>
        /// Stop sending and receiving audio stream
        /// </summary>
        public void StopAudioStream()
        {
            // Each part is checked for null, so this can run before any stream was started.
            if (_Resampler != null) _Resampler.Dispose();

            if (_SendAudioPlayer != null)
            {
                _SendAudioPlayer.Stop();
                _SendAudioPlayer.Dispose();
                _SendAudioPlayer = null;
            }

            if (_RecieveAudioPlayer != null)
            {
                _RecieveAudioPlayer.Stop();
                _RecieveAudioPlayer.Dispose();
                _RecieveAudioPlayer = null;
            }
        }

        public void Dispose()
        {
            StopVideo();
            StopRingtone();
            StopAudioStream();
            // Released last, after every player made from it has been stopped.
            _Instance.Dispose();
        }

        Control _VideoControl;
        VlcInstance _Instance;
        VlcPlayer _RingtonePlayer = null;
        Settings _Settings;
        VlcPlayer _VideoPlayer = null;
        VlcPlayer _SendAudioPlayer = null;
        VlcPlayer _RecieveAudioPlayer = null;
        RTPResampler _Resampler = null;
        int _AudioCache = 200;
        int _VideoCache = 700;

        string _SDPFile = null;

        private delegate void SetControlDelegate();
    }
}
