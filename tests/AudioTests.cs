/*
 * Tests the audio pieces end to end: RTP packet encoding and parsing, G.711 μ-law encoding, WAV
 * and sine sample sources, and the senders and converters that push RTP over loopback UDP, plus
 * the libvlc bindings and the GStreamer launcher. Wav builds an in-memory 16-bit mono 8 kHz WAV
 * file and Ramp a varied sample sequence. Tests feed these to a streamer, then compare what
 * arrives on a local UDP socket with ULaw.Encode of the same samples. Every network test binds to
 * loopback and relies on blocking receives to wait for packets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanteVio;
using LanteVio.GStreamer;
using LanteVio.Protocols.RTP;
using Xunit;

namespace Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Writes the canonical 44-byte header: RIFF size 36 plus the data bytes, format 1 (PCM),
        /// one channel, 8000 Hz, byte rate 16000 = 8000 × 2, block align 2 and 16 bits, then the
        /// data chunk with each sample little-endian; three samples give a RIFF size of 42 and a
        /// data size of 6.
        /// </summary>
        static byte[] Wav(short[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
            foreach (short s in samples)
                w.Write(s);
            return ms.ToArray();
        }

        /// <summary>
        /// Steps by 97 from -15000 and the short cast wraps past 32767, so i = 500 gives 33500 -
        /// 65536 = -32036 and long ramps sweep the full range several times, giving many distinct
        /// μ-law codes.
        /// </summary>
        static short[] Ramp(int count)
        {
            return Enumerable.Range(0, count).Select(i => (short)(i * 97 - 15000)).ToArray();
        }

        [Fact]
        public void RtpHeaderBits()
        {
            // Per RFC 3550 the first byte 0xA1 holds version 2 in the top two bits, the padding
            // bit and a source count of 1 taken from ContributingSources; 0x88 is the marker bit
            // plus payload type 8, then sequence, timestamp, SSRC and the one CSRC in network
            // order, then Data.
            var p = new RTPPacket { Version = 2, Padding = true, Marker = true, Payload = RTPPacket.PayloadType.PCMA, SequenceNumber = 0x1234,
                TimeStamp = 0x01020304, SynchronizingSource = 0xA0B0C0D0, ContributingSources = new List<uint> { 0x05060708 }, Data = new byte[] { 9, 10 } };
            byte[] raw = p.ToByte();
            Assert.Equal(new byte[] { 0xA1, 0x88, 0x12, 0x34, 1, 2, 3, 4, 0xA0, 0xB0, 0xC0, 0xD0, 5, 6, 7, 8, 9, 10 }, raw);
            // Parsing and encoding again must give the same bytes, so every header field survives
            // FromByte.
            Assert.Equal(raw, RTPPacket.FromByte(raw).ToByte());
        }

        [Theory]
        [InlineData("8000000000000000000000")]           // shorter than the header
        [InlineData("900000000000000000000000")]         // extension bit
        [InlineData("810000000000000000000000")]         // source list beyond the end
        public void RtpFromByteRejects(string hex)
        {
            // Each input has one defect: 11 bytes is below the 12-byte fixed header, 0x90 sets the
            // extension bit, and 0x81 announces a contributing source that a 12-byte packet has no
            // room for; any ArgumentException subclass passes.
            Assert.ThrowsAny<ArgumentException>(() => RTPPacket.FromByte(Common.ConvertHexString(hex)));
        }

        [Theory]
        [InlineData(0, 0xFF)]
        [InlineData(-5, 0x7E)]
        [InlineData(1000, 0xCE)]
        [InlineData(32767, 0x80)]
        [InlineData(-32768, 0x00)]
        public void ULawOfKnownSamples(short sample, int expected)
        {
            // G.711 μ-law stores code bytes inverted, so zero becomes 0xFF, the largest positive
            // sample 0x80 and the most negative 0x00.
            Assert.Equal((byte)expected, ULaw.Encode(sample));
        }

        [Theory]
        [InlineData(true, new short[] { 1, -2, 3, 1, -2, 3, 1, -2, 3, 1 })]
        [InlineData(false, new short[] { 1, -2, 3, 0, 0, 0, 0, 0, 0, 0 })]
        public void WavStreamerLoopsOrPads(bool repeat, short[] expected)
        {
            // The three-sample file is read in chunks of 4 then 6, so the second call crosses the
            // end of the data: with repeat it starts over at the first sample, without it the rest
            // is zero.
            var wav = new WAVStreamer(new MemoryStream(Wav(new short[] { 1, -2, 3 })), repeat);
            Assert.Equal(expected.Take(4), wav.GetNext(4));
            Assert.Equal(expected.Skip(4), wav.GetNext(6));
        }

        [Fact]
        public void SilenceAndSine()
        {
            // Silence yields zeros for any request size.
            Assert.All(WAVStreamer.Silence.GetNext(3000), s => Assert.Equal(0, s));
            // The argument is the period in samples: sample k is 32767 × sin(2πk/8) truncated
            // toward zero, so k = 1 gives 23169.77 → 23169 and k = 6 gives -32767, never -32768.
            var sin = new SinGenerator(8);
            short[] a = sin.GetNext(3);
            // The second call continues at k = 3, so the generator keeps its phase between calls.
            short[] b = sin.GetNext(6);
            Assert.Equal(new short[] { 0, 23169, 32767 }, a);
            Assert.Equal(new short[] { 23169, 0, -23169, -32767, -23169, 0 }, b);
        }

        [Fact]
        public void RtpSenderStreamsWavAsPcmu()
        {
            // The 11 packets read below use 11 × 160 = 1760 of the 2000 samples, so the loop back
            // to the start is never reached here.
            short[] samples = Ramp(2000);
            using (var rx = SipNet.Udp())
            using (new RTPSender(new IPEndPoint(IPAddress.Loopback, SipNet.Port(rx)), new WAVStreamer(new MemoryStream(Wav(samples)), true)))
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var packets = new List<RTPPacket>();
                var watch = new Stopwatch();
                // Stopwatch.Start does nothing while the clock runs, so timing begins after the
                // first packet and covers only the packets after it.
                for (int i = 0; i < 11; i++)
                {
                    packets.Add(RTPPacket.FromByte(rx.Receive(ref ep)));
                    watch.Start();
                }
                Assert.InRange(watch.ElapsedMilliseconds, 150, 5000); // 10 gaps of 20 ms
                for (int i = 0; i < packets.Count; i++)
                {
                    RTPPacket p = packets[i];
                    // Each packet is PCMU under one SSRC, sequence numbers count from 0 and the
                    // timestamp grows by 160 per packet, the sample count of 20 ms at 8 kHz;
                    // packet 3 has timestamp 480.
                    Assert.Equal(new object[] { RTPPacket.PayloadType.PCMU, packets[0].SynchronizingSource, (ushort)i, 160u * (uint)i }, new object[] { p.Payload, p.SynchronizingSource, p.SequenceNumber, p.TimeStamp });
                    // The payload of packet i is the μ-law encoding of samples 160i to 160i + 159.
                    Assert.Equal(ULaw.Encode(samples.Skip(160 * i).Take(160).ToArray()), p.Data);
                }
            }
        }

        [Fact]
        public void VlcVersionVolumeAndDisposeReachLibvlc()
        {
            // libvlc's own version string is read, not freed; the volume goes to a player.
            Assert.StartsWith("3.", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(VLC.libvlc_get_version()));
            // Creating instance, media and player and setting a volume must not throw; the using
            // blocks release player, media and instance in reverse order.
            using (var vlc = VlcInstance.CreateRaw())
            using (var media = vlc.CreateMediaFromPath("/dev/null"))
            using (var player = media.CreatePlayer())
                vlc.SetVolume(player, 50);

            // A playing stream ends when the video player is disposed: libvlc closes its HTTP connection.
            var web = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back from LocalEndpoint to build the
            // URL.
            web.Start();
            var video = new VlcVideoPlayer(IntPtr.Zero);
            video.Play("http://127.0.0.1:" + ((IPEndPoint)web.LocalEndpoint).Port + "/door.wav");
            var accept = web.AcceptTcpClientAsync();
            // The player must open its HTTP connection within 10 seconds.
            Assert.True(accept.Wait(10000));
            using (TcpClient conn = accept.Result)
            {
                // One second of silence at 8 kHz.
                byte[] wav = Wav(new short[8000]);
                // Offset 40 is the data-chunk size field of the header Wav writes.
                BitConverter.GetBytes(int.MaxValue).CopyTo(wav, 40); // an endless data chunk keeps libvlc reading
                var s = conn.GetStream();
                // A bare HTTP/1.0 status line and blank line, 19 bytes with no headers, then the
                // WAV bytes as the body.
                s.Write(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"), 0, 19);
                s.Write(wav, 0, wav.Length);
                // Gives libvlc a second to start reading before the player is disposed.
                System.Threading.Thread.Sleep(1000);
                // With this timeout a Read that gets nothing within 10 seconds throws and fails
                // the test instead of blocking for ever.
                conn.ReceiveTimeout = 10000;
                video.Dispose();
                // Read returns 0 only once the remote side has closed the connection, so the loop
                // ends only after that close.
                while (s.Read(wav, 0, wav.Length) > 0) { }
            }
            web.Stop();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ResamplerTurnsLocalL16IntoPcmu(bool stereo)
        {
            // 320 samples fill exactly two 160-sample input packets.
            short[] samples = Ramp(320);
            int localPort = SipNet.FreePort(false);
            using (var remote = SipNet.Udp())
            using (var local = SipNet.Udp())
            using (new RTPResampler(localPort, new IPEndPoint(IPAddress.Loopback, SipNet.Port(remote)), stereo, SipNet.FreePort(false)))
            {
                for (int n = 0; n < 2; n++)
                {
                    // Big-endian L16; in stereo the left channel carries noise and the right one the samples.
                    var data = new List<byte>();
                    foreach (short s in samples.Skip(160 * n).Take(160))
                    {
                        if (stereo)
                            data.AddRange(new byte[] { 0x7F, 0x00 });
                        // Each sample goes high byte first; in stereo every frame is four bytes,
                        // the 0x7F00 left value and then the right sample.
                        data.AddRange(new[] { (byte)(s >> 8), (byte)s });
                    }
                    // Both layouts are sent as L16Mono with sequence numbers 0 and 1 and no
                    // timestamp set.
                    byte[] raw = new RTPPacket { Version = 2, Payload = RTPPacket.PayloadType.L16Mono, SequenceNumber = (ushort)n, Data = data.ToArray() }.ToByte();
                    local.Send(raw, raw.Length, new IPEndPoint(IPAddress.Loopback, localPort));
                }
                var ep = new IPEndPoint(IPAddress.Any, 0);
                RTPPacket first = RTPPacket.FromByte(remote.Receive(ref ep));
                RTPPacket second = RTPPacket.FromByte(remote.Receive(ref ep));
                // Output is renumbered from 0 with timestamps 0 and 160, one 160-sample μ-law
                // packet per input packet.
                Assert.Equal(new object[] { RTPPacket.PayloadType.PCMU, (ushort)0, (ushort)1, 0u, 160u }, new object[] { first.Payload, first.SequenceNumber, second.SequenceNumber, first.TimeStamp, second.TimeStamp });
                // The output starts 80 samples (160 zero bytes) late.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 80).Concat(ULaw.Encode(samples.Take(80).ToArray())), first.Data);
                // The second packet continues at sample 80, so the stream is the input shifted by
                // 80 samples with nothing dropped, and in stereo only the right channel comes
                // through.
                Assert.Equal(ULaw.Encode(samples.Skip(80).Take(160).ToArray()), second.Data);
            }
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one at a time; this test changes the process-wide PATH.
    /// </summary>
    [Collection("SipSerial")]
    public class AudioGStreamTests
    {
        [Fact]
        public void GStreamSendsPcmuToneUntilStopped()
        {
            // The gst-launch stand-in lives in stubs/ at the top of the checkout.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output directory, trimming a trailing slash so GetDirectoryName
            // drops one level per step, until a directory holding stubs is found.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // Prepending with the Unix ':' separator makes programs looked up through PATH come
            // from the stubs directory first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + oldPath);
            var gst = new GStream();
            try
            {
                using (var rx = SipNet.Udp())
                {
                    // A long first timeout allows for the sender process to start.
                    rx.Client.ReceiveTimeout = 20000;
                    gst.StartSendRTPAudio(new IPEndPoint(IPAddress.Loopback, SipNet.Port(rx)));
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    RTPPacket p = RTPPacket.FromByte(rx.Receive(ref ep));
                    Assert.Equal(RTPPacket.PayloadType.PCMU, p.Payload);
                    // 1 kHz at 8 kHz repeats every 8 samples.
                    Assert.True(p.Data.Length >= 80 && p.Data.Distinct().Count() > 4);
                    // Counts positions whose byte is within 1 of the byte 8 earlier; of the Length
                    // - 8 compared positions at least Length - 12 must match, allowing four stray
                    // codes.
                    Assert.InRange(Enumerable.Range(8, p.Data.Length - 8).Count(i => Math.Abs(p.Data[i] - p.Data[i - 8]) <= 1), p.Data.Length - 12, p.Data.Length);

                    gst.Stop();
                    // Packets already in flight are drained with a 1 second timeout; Receive
                    // throws SocketException once nothing more arrives, so late stays below 1000
                    // only if sending has stopped.
                    rx.Client.ReceiveTimeout = 1000;
                    int late = 0;
                    try { for (; late < 1000; late++) rx.Receive(ref ep); }
                    catch (SocketException) { }
                    Assert.True(late < 1000);
                }
            }
            finally
            {
                // Stop runs again here so it also happens when an assertion fails, and PATH goes
                // back to its old value for the tests that follow.
                gst.Stop();
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }
    }
}
