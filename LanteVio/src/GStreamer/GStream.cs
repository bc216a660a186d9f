/*
 * Runs a GStreamer pipeline as an external gst-launch process, one per instance; Start stops any
 * running process first.
 */
using System.Diagnostics;

namespace LanteVio.GStreamer
{
    public class GStream
    {
        private Process _Process;

        public GStream()
        {

        }

        public void Start(string pipe)
        {
            lock (this)
            {
                Stop();
                _Process = Process.Start("gst-launch", pipe);
            }
        }

        public void StartSendRTPAudio(System.Net.IPEndPoint remoteEndPoint)
        {
            // Pipeline: a 1000 Hz test tone, mu-law encoded, packed as RTP PCMU and sent over UDP
            // to the endpoint's address and port.
            Start("audiotestsrc freq=1000 ! mulawenc ! rtppcmupay ! udpsink host=" + remoteEndPoint.Address + " port=" + remoteEndPoint.Port);
        }

        public void Stop()
        {
            lock (this)
            {
                if (_Process != null)
                {
                    _Process.Kill();
                    _Process.WaitForExit();
                    _Process.Dispose();
                    _Process = null;
                }
            }
        }


    }
}
