/*
 * Tests the binary format and protocol decoders and assorted helpers, partly against real Unix
 * tools. Dhcp and Frame assemble a DHCPDISCOVER and wrap it in Ethernet, IPv4 and UDP headers; the
 * same bytes feed the DHCP, Ethernet, IP and UDP decoders and, written by WriteCapture into a pcap
 * file, are read back by tcpdump and PcapReader. Run starts tcpdump, sfdisk, sh or the csharp
 * interpreter and fails the test on a non-zero exit. Each test instance creates its own temporary
 * directory in the constructor and deletes it with its contents in Dispose. Further tests cover
 * TCP and UDP length rules, ASF objects, MBR partitions, RGB565 frame buffers, ioctl numbers and
 * text helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LanteVio;
using LanteVio.Formats.ASF;
using LanteVio.Formats.MBR;
using LanteVio.Formats.Pcap;
using LanteVio.Protocols.DHCP;
using LanteVio.Protocols.Ethernet;
using LanteVio.Protocols.IP;
using LanteVio.Utils;
using Xunit;

namespace Tests
{
    public class FormatsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own directory.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "formats-" + Guid.NewGuid().ToString("N"));
        private static readonly DateTime _Time = new DateTime(2021, 3, 4, 5, 6, 7, 89, DateTimeKind.Utc);
        /// <summary>
        /// _Time as Unix seconds with a microsecond fraction, as tcpdump -tt prints it, plus the
        /// space that follows.
        /// </summary>
        private const string _TimeText = "1614834367.089000 ";

        public FormatsTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        #region Input
        // A DHCPDISCOVER as a client sends it: BOOTP fixed part, magic cookie, options, End, padding to 300 bytes.
        private static byte[] Dhcp(params byte[] options)
        {
            byte[] p = new byte[300];
            // op 1 is a request and hardware type 1 is Ethernet with 6-byte addresses; bytes 4 to
            // 7 are the transaction id and 0x80 in byte 10 sets the broadcast flag.
            p[0] = 1; p[1] = 1; p[2] = 6;
            new byte[] { 0x39, 0x03, 0xF3, 0x26 }.CopyTo(p, 4);
            p[10] = 0x80;
            // Offset 20 is the server address field and offset 28 the client hardware address, the
            // same MAC that Frame uses as source.
            new byte[] { 192, 168, 7, 9 }.CopyTo(p, 20);
            new byte[] { 2, 0, 0, 0, 0, 1 }.CopyTo(p, 28);
            // The magic cookie at 236 opens the options at 240; option 255 ends them and the rest
            // of the 300 bytes stays zero.
            new byte[] { 99, 130, 83, 99 }.CopyTo(p, 236);
            options.CopyTo(p, 240);
            p[240 + options.Length] = 255;
            return p;
        }

        /// <summary>
        /// Option 53 of length 1 with type 1 (Discover), option 57 of length 2 giving 0x05DC =
        /// 1500, and option 55 asking for codes 1, 3, 6 and 15, which decode as subnet mask,
        /// router, domain server and domain name.
        /// </summary>
        private static readonly byte[] _DiscoverOptions = { 53, 1, 1, 57, 2, 0x05, 0xDC, 55, 4, 1, 3, 6, 15 };

        // Ethernet II + IPv4 + UDP 68 -> 67, broadcast, as a DHCP client puts it on the wire.
        private static byte[] Frame(byte[] udpPayload)
        {
            var f = new List<byte>();
            f.AddRange(Enumerable.Repeat((byte)0xFF, 6));
            f.AddRange(new byte[] { 2, 0, 0, 0, 0, 1, 0x08, 0x00 });
            // Both lengths count their own headers: a 300-byte payload gives an IP total length of
            // 328 = 0x0148, written high byte first, and a UDP length of 308.
            int ipLength = 28 + udpPayload.Length, udpLength = 8 + udpPayload.Length;
            f.AddRange(new byte[] { 0x45, 0, (byte)(ipLength >> 8), (byte)ipLength, 0, 0, 0, 0, 64, 17, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255 });
            // Source port 68, destination 67, the UDP length and checksum 0.
            f.AddRange(new byte[] { 0, 68, 0, 67, (byte)(udpLength >> 8), (byte)udpLength, 0, 0 });
            f.AddRange(udpPayload);
            return f.ToArray();
        }

        private string WriteCapture(string name, byte[] frame)
        {
            string path = Path.Combine(_Dir, name);
            using (FileStream s = File.Create(path))
            {
                // One record stamped with _Time whose captured length equals the frame length.
                new PcapWriter(s).WriteRecord(new PcapRecord { TimeStamp = _Time, TotalLength = (uint)frame.Length, Data = frame });
            }
            return path;
        }

        private static string Run(string file, string arguments, string tz = null)
        {
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (tz != null) psi.EnvironmentVariables["TZ"] = tz;
            using (Process p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, so a full pipe cannot stall
                // the child while the test waits for it to exit.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                // After 60 seconds the child is killed and a TimeoutException names the program.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(file);
                }
                // A non-zero exit fails with stderr and stdout in the message.
                Assert.True(p.ExitCode == 0, file + ": " + error.Result + output.Result);
                return output.Result;
            }
        }
        #endregion

        [Fact]
        public void Dhcp_DiscoverDecodesOptions()
        {
            DHCPPacket packet = new DHCPPacket(Dhcp(_DiscoverOptions));

            Assert.Equal(MessageType.Types.Discover, packet.MessageType.Type);
            Assert.Equal(1500, packet.MaxMessageSize.Size);
            Assert.Equal("Subnet_Mask,Router,Domain_Server,Domain_Name", string.Join(",", packet.ParameterList.Parameters));
            Assert.Equal("MessageType:" + Environment.NewLine + "  Type = Discover" + Environment.NewLine, packet.MessageType.ToString());
        }

        [Theory]
        [InlineData(new byte[] { 53, 1, 6, 56, 8, (byte)'n', (byte)'o', (byte)' ', (byte)'l', (byte)'e', (byte)'a', (byte)'s', (byte)'e' }, null)] // NAK with a message text
        [InlineData(new byte[] { 53, 2, 1, 0 }, typeof(ArgumentException))]
        [InlineData(new byte[] { 57, 1, 0x05 }, typeof(ArgumentException))]
        [InlineData(new byte[] { 55, 0 }, null)]
        [InlineData(new byte[] { 53, 1, 1, 0, 57, 2, 0x05, 0xDC }, null)] // Pad between options
        [InlineData(new byte[] { 12, 200, (byte)'p', (byte)'c' }, typeof(ArgumentOutOfRangeException))] // runs past the packet
        public void Dhcp_OptionLengthRule(byte[] options, Type error)
        {
            // Option 56 of length 8 carries NAK text and is accepted; a message type of length 2
            // and a max size of length 1 throw ArgumentException; a parameter list of length 0 and
            // a Pad byte between options are accepted; option 12 claiming 200 bytes from offset
            // 242 would end at 442, past the 300-byte packet, and throws
            // ArgumentOutOfRangeException.
            Exception thrown = Record.Exception(() => new DHCPPacket(Dhcp(options)));
            // Exact types are compared, so a subclass of the expected exception fails the case.
            Assert.Equal(error, thrown == null ? null : thrown.GetType());
        }

        [Fact]
        public void Ethernet_Ip4_Udp_DecodeCapturedFrame()
        {
            byte[] dhcp = Dhcp(_DiscoverOptions);
            // Link padding after the IP datagram is cut off by IP4Packet.
            byte[] frame = Frame(dhcp).Concat(new byte[6]).ToArray();

            EthernetPacket ethernet = EthernetPacket.FromByte(frame);
            Assert.True(ethernet.HasIP4Payload);
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1 }, ethernet.SourcMac);
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 6), ethernet.DestinationMac);
            IP4Packet ip = IP4Packet.FromByte(ethernet.Payload);
            Assert.True(ip.HasUdpPayload);
            Assert.Equal("0.0.0.0 255.255.255.255", ip.Source + " " + ip.Destination);
            UdpPacket udp = UdpPacket.FromByte(ip.Payload);
            Assert.Equal(68, udp.SourcePort);
            Assert.Equal(67, udp.DestinationPort);
            Assert.Equal(dhcp, udp.Payload);
        }

        [Theory]
        [InlineData("45000028000040004006000002000001020000020d3d13c400000000000000005014000000000000", 3389, 5060, 20, 0)] // RST, no options
        [InlineData("4500002f00004000400600000200000102000002d6861388000000000000000060180100000000000204059c686921", 54918, 5000, 24, 3)]
        public void Tcp_SkipsHeaderByDataOffset(string hex, int sourcePort, int destinationPort, int header, int payload)
        {
            // Data offset is the high nibble of TCP byte 12 times 4: 0x50 gives 20 bytes and 0x60
            // gives 24. The second datagram's total length 0x2f = 47 leaves 27 TCP bytes, 24 of
            // header with one 4-byte option and 3 of payload.
            IP4Packet ip = IP4Packet.FromByte(Hex.ToByte(hex));
            Assert.True(ip.HasTcpPayload);
            TcpPacket tcp = TcpPacket.FromByte(ip.Payload);
            Assert.Equal(header + payload, ip.Payload.Length);
            Assert.Equal(ip.Payload.Skip(header), tcp.Payload);
            Assert.Equal(sourcePort, tcp.SourcePort);
            Assert.Equal(destinationPort, tcp.DestinationPort);
        }

        [Theory]
        [InlineData("0d3d13c4000000000000000050140000000000")] // shorter than a header
        [InlineData("0d3d13c40000000000000000401400000000000000000000")] // data offset 4 words
        [InlineData("0d3d13c40000000000000000f01400000000000000000000")] // data offset past the data
        public void Tcp_BadLengthGivesNull(string hex)
        {
            // 19 bytes is below the 20-byte minimum, an offset of 4 words (16 bytes) is below it
            // too, and 0xf0 claims 60 bytes out of 24; FromByte returns null instead of throwing.
            Assert.Null(TcpPacket.FromByte(Hex.ToByte(hex)));
        }

        [Theory]
        [InlineData("00440043000a0000abcd", 2)]
        [InlineData("00440043000c0000abcd", -1)] // length field past the data
        [InlineData("004400430008000000", -1)] // trailing byte not covered by the length
        [InlineData("0044004300080000", 0)]
        public void Udp_LengthMustMatch(string hex, int payload)
        {
            // The length field in bytes 4 and 5 must equal the bytes given: 0x0a = 10 leaves a
            // 2-byte payload, 12 runs past 10 bytes, 8 leaves a ninth byte uncovered, and exactly
            // 8 gives an empty payload; a negative expected value marks a case that must throw.
            if (payload < 0)
                Assert.Throws<ArgumentException>(() => UdpPacket.FromByte(Hex.ToByte(hex)));
            else
                Assert.Equal(payload, UdpPacket.FromByte(Hex.ToByte(hex)).Payload.Length);
        }

        [Fact]
        public void Pcap_WriterOutputReadByTcpdumpAndReader()
        {
            byte[] frame = Frame(Dhcp(_DiscoverOptions));
            string own = WriteCapture("own.pcap", frame);
            string dumped = Path.Combine(_Dir, "tcpdump.pcap");

            // -tt prints raw Unix time and -n skips name lookups, so the output starts with
            // _TimeText and tcpdump's DHCP summary.
            string text = Run("tcpdump", "-r " + own + " -tt -n");
            Assert.StartsWith(_TimeText + "IP 0.0.0.0.68 > 255.255.255.255.67: BOOTP/DHCP, Request from 02:00:00:00:00:01", text);
            // tcpdump rewrites the capture so the reader is also checked on a file it did not
            // write.
            Run("tcpdump", "-r " + own + " -w " + dumped);

            foreach (string path in new[] { own, dumped })
            {
                using (FileStream s = File.OpenRead(path))
                {
                    PcapReader reader = new PcapReader(s);
                    PcapRecord record = reader.ReadRecord();
                    // The reader's time converted to UTC must keep _Time to the millisecond, and
                    // after the one record ReadRecord returns null.
                    Assert.Equal(_Time, record.TimeStamp.ToUniversalTime());
                    Assert.Equal((uint)frame.Length, record.TotalLength);
                    Assert.Equal(frame, record.Data);
                    Assert.Null(reader.ReadRecord());
                }
            }
        }

        [Fact]
        public void Pcap_TimeStampsUnderBerlinZone()
        {
            // TimeZoneInfo.Local is fixed per process, so the writer and reader run in a child under TZ=Europe/Berlin.
            string dumped = Path.Combine(_Dir, "tcpdump.pcap"), berlin = Path.Combine(_Dir, "berlin.pcap");
            // A tcpdump-written copy for the child to read.
            Run("tcpdump", "-r " + WriteCapture("own.pcap", Frame(Dhcp(_DiscoverOptions))) + " -w " + dumped);
            string script = Path.Combine(_Dir, "berlin.csx");
            File.WriteAllText(script,
                "using System; using System.IO; using LanteVio.Formats.Pcap;\n" +
                "Console.WriteLine(TimeZoneInfo.Local.GetUtcOffset(new DateTime(2021, 3, 4)));\n" +
                "var s = File.Create(\"" + berlin + "\"); var w = new PcapWriter(s); var t = new DateTime(" + _Time.Ticks + ", DateTimeKind.Utc);\n" +
                "w.WriteRecord(new PcapRecord { TimeStamp = t, TotalLength = 1, Data = new byte[1] }); w.WriteRecord(new PcapRecord { TimeStamp = t.ToLocalTime(), TotalLength = 1, Data = new byte[1] }); s.Close();\n" +
                "using (var r = File.OpenRead(\"" + dumped + "\")) Console.WriteLine(new PcapReader(r).ReadRecord().TimeStamp.ToUniversalTime().ToString(\"o\"));\n");

            // The child prints the zone's UTC offset, writes berlin.pcap with one instant once as
            // a UTC and once as a local DateTime, then prints the time of tcpdump's record as UTC
            // in round-trip format.
            string[] lines = Run("csharp", "-r:" + typeof(PcapWriter).Assembly.Location + " " + script, "Europe/Berlin").Split('\n');
            // An offset of one hour shows TZ took effect; the reader's UTC time must still equal
            // _Time.
            Assert.Equal("01:00:00", lines[0]);
            Assert.Equal(_Time.ToString("o"), lines[1]);
            // Both records must show the same Unix seconds, so the writer converts a local
            // DateTime to UTC before storing it.
            Assert.All(Run("tcpdump", "-r " + berlin + " -tt -n").Trim().Split('\n'), l => Assert.StartsWith(_TimeText, l));
        }

        [Theory]
        [InlineData(0x32L)]
        [InlineData(0x80000032L)] // a data object over 2 GB, sparse on disk
        public void Asf_ListsTopLevelObjects(long dataSize)
        {
            using (FileStream stream = File.Create(Path.Combine(_Dir, "a.asf")))
            {
                // Header object: GUID, size, 0 header objects, reserved 1 and 2.
                stream.Write(Hex.ToByte("3026b2758e66cf11a6d900aa0062ce6c" + "1e00000000000000" + "00000000" + "0102"), 0, 30);
                // Data object: GUID, size, file id, 0 packets, reserved 0x0101.
                stream.Write(Hex.ToByte("3626b2758e66cf11a6d900aa0062ce6c"), 0, 16);
                // The data object's own bytes are 16 + 8 + 26 = 50 = 0x32, so the first case fits
                // exactly; the second claims 2 GiB more, and moving Position past the end leaves
                // that gap unwritten.
                stream.Write(BitConverter.GetBytes(dataSize), 0, 8);
                stream.Write(Hex.ToByte(new string('0', 32) + "0000000000000000" + "0101"), 0, 26);
                // The simple index starts right where the data object's size says it ends.
                stream.Position = 30 + dataSize;
                // Simple index object: GUID, size, file id, interval 1 s, max packet count 1, 0 entries.
                stream.Write(Hex.ToByte("90080033b1e5cf1189f400a0c90349cb" + "3800000000000000" + new string('0', 32) + "8096980000000000" + "01000000" + "00000000"), 0, 56);
                stream.Position = 0;

                List<Item> items = Handler.GetItems(stream);

                Assert.Equal(new[] { typeof(Header), typeof(Data), typeof(SimpleIndex) }, items.Select(i => i.GetType()));
                // GetItems must step by each object's 64-bit size and leave the stream at its end,
                // including sizes beyond the signed 32-bit range.
                Assert.Equal(stream.Length, stream.Position);
            }
            // An object smaller than its own 24-byte head.
            Assert.Throws<InvalidDataException>(() => Handler.GetItems(new MemoryStream(Hex.ToByte("3626b2758e66cf11a6d900aa0062ce6c" + "1000000000000000"))));
        }

        [Fact]
        public void Mbr_PartitionsAsSfdiskWritesThem()
        {
            string image = Path.Combine(_Dir, "disk.img");
            using (FileStream s = File.Create(image))
                s.SetLength(8 << 20);
            string layout = Path.Combine(_Dir, "layout");
            File.WriteAllText(layout, "label: dos\nstart=2048, size=4096, type=83\nstart=6144, size=8192, type=b\n");
            // sh -c lets the layout file be fed through a shell redirect; sfdisk types are hex, so
            // 83 is 131 and b is 11.
            Run("sh", "-c \"sfdisk -q " + image + " < " + layout + "\"");
            byte[] buffer = new byte[16 + 512];
            using (FileStream s = File.OpenRead(image))
                s.Read(buffer, 16, 512);

            MBR mbr = new MBR(buffer, 16);

            // Type 131 prints as a number because PartitionType has no member for it, while 0x0b
            // prints as FAT32.
            Assert.Equal(new[] { "131 2048 4096", "FAT32 6144 8192" }, mbr.Partitions.Select(p => p.Type + " " + p.FirstSector + " " + p.SectorCount));
            Assert.Single(new MBR(buffer.Skip(16).ToArray()).Partitions, p => p.Type == PartitionEntry.PartitionType.FAT32);
        }

        [Fact]
        public void FrameBuffer_Rgb565RoundTrip()
        {
            using (Bitmap bitmap = new Bitmap(2, 2))
            {
                bitmap.SetPixel(0, 0, Color.Red);
                bitmap.SetPixel(1, 0, Color.Lime);
                bitmap.SetPixel(0, 1, Color.Blue);
                bitmap.SetPixel(1, 1, Color.White);

                FrameBufferImage image = FrameBufferImage.FromBitmap(bitmap);

                // RGB565 stored low byte first: red 0xF800, lime 0x07E0, blue 0x001F and white
                // 0xFFFF.
                Assert.Equal(Hex.ToByte("00f8e0071f00ffff"), image.Buffer);
                using (Bitmap back = image.ToBitmap())
                    Assert.Equal(Color.FromArgb(0, 252, 0).ToArgb(), back.GetPixel(1, 0).ToArgb());
                // (8, 4, 8) keeps 8>>3 = 1, 4>>2 = 1 and 8>>3 = 1, packed as 1<<11 | 1<<5 | 1 =
                // 0x0821; pixel (0, 1) of a 2-pixel-wide image sits at byte (1×2 + 0)×2 = 4.
                image.SetPixel(0, 1, Color.FromArgb(8, 4, 8));
                Assert.Equal(new byte[] { 0x21, 0x08 }, image.Buffer.Skip(4).Take(2));
                // The dropped low bits are zero here, so reading back gives the exact color.
                Assert.Equal(Color.FromArgb(8, 4, 8), image.GetPixel(0, 1));
                image.Clear();
                Assert.All(image.Buffer, b => Assert.Equal(0, b));
            }
        }

        [Fact]
        public void IoctlCalc_LinuxNumbers()
        {
            IOCTLCalc calc = new IOCTLCalc();
            // Linux ioctl layout: direction in bits 30-31, size in 16-29, type in 8-15, number in
            // 0-7; write is 1, so 0x40000000 | 4<<16 | 'F' (0x46)<<8 | 0x20 = 0x40044620.
            Assert.Equal(0x40044620, calc._IOW('F', 0x20, 4));
            // Read|write is 3, giving 0xC0000000 | 24<<16 | 'V' (0x56)<<8 | 3, which exceeds
            // int.MaxValue and needs unchecked to compare as int.
            Assert.Equal(unchecked((int)0xC0185603), calc._IOC(calc._IOC_READ | calc._IOC_WRITE, 'V', 3, 24));
        }

        [Fact]
        public void Helpers_HexCsvDateCurrencyGradient()
        {
            byte[] data = { 0x0A, 0xFF, 0x00 };
            Assert.Equal("0aff00", Hex.ToHex(data));
            Assert.Equal(data, Hex.ToByte("0aFF00"));
            Assert.True(Hex.CompareBuffer(data, Common.ConvertHexString("0a FF 00 1")));
            Assert.Equal("0aff00", Common.GetHexString(data));
            Assert.Equal("0A FF 00", Common.ByteArrayToString(data));
            // Each value is quoted with inner quotes doubled, the line break in the second value
            // becomes a space, and the null value adds no quoted text.
            Assert.Equal("\"a\";\"b \"\"c\"\"\";" + Environment.NewLine, Common.CsvLine("a", "b" + Environment.NewLine + "\"c\"", null));
            Assert.Equal("2000-01-02-03-04-05", Common.GetDateTimeString(new DateTime(2000, 1, 2, 3, 4, 5)));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // de-DE puts a comma before two decimals, rounding .345678 up to .35, with the
                // sign after the digits and no space.
                Assert.Equal("12,35€", Common.GetCurrency(12.345678));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Each channel peaks at 191: 0.125 mixes red and green, 0.5 is green, 1 is blue and
            // 1.5 is red again.
            Assert.Equal(Color.FromArgb(191, 95, 0), ColorGradient.GetColor(0.125));
            Assert.Equal(Color.FromArgb(0, 191, 0), ColorGradient.GetColor(0.5));
            Assert.Equal(Color.FromArgb(0, 0, 191), ColorGradient.GetColor(1));
            Assert.Equal(Color.FromArgb(191, 0, 0), ColorGradient.GetColor(1.5));
        }

        [Theory]
        [InlineData("1-3,5", "1,2,3,5", "1-3,5")]
        [InlineData("0-2,7-8", "0,1,2,7,8", "0-2,7-8")]
        [InlineData("5-3,9", "5,9", "5,9")]
        [InlineData("2-,x", "2", "2")]
        public void ParseIntRange_Ranges(string input, string numbers, string collapsed)
        {
            // a-b expands to every number from a to b; a reversed range such as 5-3 adds nothing,
            // the open range 2- gives just 2 and a non-number is skipped. IntRangeToString
            // collapses each consecutive run of two or more into a-b.
            List<int> parsed = Common.ParseIntRange(input);
            Assert.Equal(numbers, string.Join(",", parsed));
            Assert.Equal(collapsed, Common.IntRangeToString(parsed));
        }
    }
}
