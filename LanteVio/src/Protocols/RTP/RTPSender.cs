/*
 * Streams audio from a WAVStreamer as RTP over UDP on a background thread that starts in the
 * constructor. Each packet carries 160 samples encoded as PCMU at 8 kHz, with a sequence number
 * and timestamp that increase per packet. Dispose stops the loop and waits for the thread, which
 * closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LanteVio.Protocols.RTP
{
    public class RTPSender: IDisposable
    {
        /// <summary>
        /// Volatile so that the sending thread sees the stop request from Dispose.
        /// </summary>
        private volatile bool _ShouldStop;
        private Thread _Thread;
        public RTPSender(IPEndPoint destination, WAVStreamer wav)
        {
            uint hz = 8000; //8kHz Sample rate
            uint samplesPerPacket = 160;

            // 160 samples / 8000 Hz = 0.02 s per packet.
            double packetTime = (1.0 / hz) * samplesPerPacket; //packet time in seconds

            UdpClient sender = new UdpClient();
            RTPPacket packet = new RTPPacket();
            UInt16 sequenceNumber = 0;
            UInt32 timeStamp = 0;

            packet.Marker = false;
            packet.Padding = false;
            // A random synchronisation source identifies this stream. All packets reuse this one
            // packet object.
            packet.SynchronizingSource = (uint)new Random().Next();
            packet.Version = 2;
            packet.Payload = RTPPacket.PayloadType.PCMU;

            // MinValue makes the first wait negative, so the schedule starts from the time of the
            // first send.
            DateTime lastSent = DateTime.MinValue;
            _ShouldStop = false;

            _Thread = new Thread(() =>
            {
                while (!_ShouldStop)
                {
                    packet.SequenceNumber = sequenceNumber;
                    packet.TimeStamp = timeStamp;
                    packet.Data = ULaw.Encode(wav.GetNext((int)samplesPerPacket));
                    byte[] raw = packet.ToByte();
                    sender.Send(raw, raw.Length, destination);

                    sequenceNumber++;
                    // The timestamp counts samples, 160 per packet. Both counters wrap on overflow
                    // in the default unchecked context.
                    timeStamp += samplesPerPacket;

                    DateTime now = DateTime.Now;
                    //calculate timestamp for next sendtime
                    TimeSpan untilSend = lastSent.AddSeconds(packetTime) - now;
                    // If the next slot is still in the future, sleep until it and advance the
                    // schedule by exactly one packet time, so small delays do not add up.
                    if (untilSend.TotalMilliseconds > 0)
                    {
                        Thread.Sleep((int)untilSend.TotalMilliseconds);
                        lastSent = lastSent.AddSeconds(packetTime);
                    }
                    else
                    {
                        // When already late, the schedule restarts from now. Missed time is not
                        // made up with a burst of packets.
                        lastSent = DateTime.Now;
                    }
                }
                sender.Close();
            });
            _Thread.Start();
        }

        /// <summary>
        /// Blocks until the current packet has been sent and its wait has finished, up to about one
        /// packet time.
        /// </summary>
        public void Dispose()
        {
            _ShouldStop = true;
            _Thread.Join();
        }
    }
}
