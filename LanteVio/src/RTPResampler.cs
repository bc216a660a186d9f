/*
 * Relays RTP on a local UDP port and turns 16-bit audio into PCMU packets of 160 samples.
 * Datagrams from other hosts are forwarded unchanged to a local receive port. Datagrams from
 * loopback are treated as RTP with 16-bit samples, optionally reduced from stereo to one channel,
 * then buffered and sent on to a remote endpoint with a new sequence and timestamp. A background
 * thread started in the constructor does this work until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using LanteVio.Protocols.RTP;

namespace LanteVio
{
    public class RTPResampler : IDisposable
    {
        private UdpClient _Client;
        private Thread _Thread;
        private bool _ShouldStop;
        /// <summary>
        /// localPort is where packets arrive and where output is sent from. localReceivePort is the
        /// loopback port that receives packets forwarded from other hosts.
        /// </summary>
        public RTPResampler(int localPort, IPEndPoint remoteEndPoint, bool convertStereoToMono, int localReceivePort)
        {
            _Client = new UdpClient(localPort);
            _ShouldStop = false;
            uint samplesPerPacket = 160;
            _Thread = new Thread(delegate(object obj)
            {
                Queue<byte> buffer = new Queue<byte>();

                UInt16 sequenceNumberOut = 0;
                UInt32 timeStampOut = 0;



                // The buffer holds bytes, so 160 zero bytes are 80 silent 16-bit samples placed
                // ahead of the real audio.
                for (int i = 0; i < samplesPerPacket; i++)
                {
                    buffer.Enqueue(0);
                }                
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                // Counts every payload byte across all packets, so the stereo byte pattern stays
                // aligned even when a packet has a length that is not a multiple of 4.
                int byteIndex = 0;
                while (!_ShouldStop)
                {
                    try
                    {
                        byte[] data = _Client.Receive(ref sender);
                        // Any packet from a non-loopback address is relayed to the local port and
                        // is not converted.
                        if (!IPAddress.IsLoopback(sender.Address)) //not from local address, so pass it on locally
                        {
                            _Client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, localReceivePort));
                            continue;
                        }                        
                        RTPPacket recvd = RTPPacket.FromByte(data);
                        foreach (byte sample in recvd.Data)
                        {
                            // For stereo, each 4-byte frame holds two 2-byte samples, and only
                            // bytes 2 and 3 (the second sample) are kept. For example, bytes A B C
                            // D give C D.
                            if (convertStereoToMono == false || byteIndex % 4 == 2 || byteIndex % 4 == 3)
                                buffer.Enqueue(sample);
                            byteIndex++;
                        }
                        // Output is sent only once 320 bytes (160 samples) are buffered, so one
                        // input packet can produce zero, one or several output packets.
                        while (buffer.Count >= samplesPerPacket * 2)//because we have 16Bit Samples each needs 2 bytes
                        {
                            byte[] toSend = new byte[samplesPerPacket];
                            // Bytes are joined high byte first. For example, 0x12 followed by 0x34
                            // becomes 0x1234.
                            for (int i = 0; i < samplesPerPacket; i++)
                            {
                                //get 16Bit sample and convert to ULaw
                                toSend[i] = ULaw.Encode((Int16)(buffer.Dequeue() << 8 | buffer.Dequeue()));
                            }
                            // The header is copied from the received packet, so fields such as the
                            // synchronisation source carry over. Then the sequence, timestamp,
                            // payload, marker and payload type are replaced.
                            RTPPacket toSendPacket = RTPPacket.FromByte(data);
                            toSendPacket.SequenceNumber = sequenceNumberOut;
                            toSendPacket.TimeStamp = timeStampOut;
                            toSendPacket.Data = toSend;
                            toSendPacket.Marker = false;
                            toSendPacket.Payload = RTPPacket.PayloadType.PCMU;
                            byte[] raw = toSendPacket.ToByte();
                            _Client.Send(raw, raw.Length, remoteEndPoint);
                            sequenceNumberOut++;
                            timeStampOut += samplesPerPacket;
                        }
                    }
                    catch
                    {
                        // Any error is swallowed, including the one thrown when Dispose closes the
                        // client, and the loop then checks the stop flag again.
                        Thread.Sleep(1);
                    }
                }
            });
            _Thread.Start();
        }
        /// <summary>
        /// The flag is set before the client is closed, so the exception from the blocked Receive
        /// makes the loop exit.
        /// </summary>
        public void Dispose()
        {
            _ShouldStop = true;
            _Client.Close();
            _Thread.Join();
        }
    }
}
