using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.RTP
{
    /// <summary>
    /// One RTP packet in its fixed 12-byte header layout, plus contributing sources and payload;
    /// the header extension is not supported.
    /// </summary>
    public class RTPPacket
    {
        public RTPPacket()
        {
        }

        public Byte Version { get; set; }
        public Boolean Padding { get; set; }
        public List<uint> ContributingSources { get; set; }
        public bool Marker { get; set; }
        public PayloadType Payload { get; set; }
        public uint TimeStamp { get; set; }
        public uint SynchronizingSource { get; set; }
        public UInt16 SequenceNumber { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Clock rate per static payload type; unknown and video types give 0. G722 reports 8000
        /// even though it samples at 16 kHz, as the enum note states.
        /// </summary>
        public static int GetSampleRate(PayloadType payloadType)
        {
            switch (payloadType)
            {
                case PayloadType.PCMU:
                case PayloadType.GSM:
                case PayloadType.G723:
                case PayloadType.DVI4_8K:
                case PayloadType.LPC:
                case PayloadType.PCMA:
                case PayloadType.G722:
                case PayloadType.QCELP:
                case PayloadType.CN:
                case PayloadType.G728:
                case PayloadType.G729:
                    return 8000;
                case PayloadType.DVI4_16K:
                    return 16000;
                case PayloadType.L16Stereo:
                case PayloadType.L16Mono:
                    return 44100;
                case PayloadType.MPA:
                    return 90000;
                case PayloadType.DVI4_11k25:
                    return 11025;
                case PayloadType.DVI4_22K50:
                    return 22050;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Channel count per payload type; 0 means unknown.
        /// </summary>
        public static int GetChannels(PayloadType payloadType)
        {
            switch (payloadType)
            {
                case PayloadType.PCMU:
                case PayloadType.GSM:
                case PayloadType.G723:
                case PayloadType.DVI4_8K:
                case PayloadType.DVI4_16K:
                case PayloadType.LPC:
                case PayloadType.PCMA:
                case PayloadType.G722:
                case PayloadType.L16Mono:
                case PayloadType.QCELP:
                case PayloadType.CN:
                case PayloadType.MPA:
                case PayloadType.G728:
                case PayloadType.DVI4_11k25:
                case PayloadType.DVI4_22K50:
                case PayloadType.G729:
                    return 1;
                case PayloadType.L16Stereo:
                    return 2;
                default:
                    return 0;
            }
        }

        public byte[] ToByte()
        {
            int cslen = ContributingSources != null ? ContributingSources.Count : 0;
            int dlen = Data != null ? Data.Length : 0;
            // Example: 2 contributing sources and 160 data bytes give 12 + 8 + 160 = 180 bytes.
            byte[] buffer = new byte[12 + cslen * 4 + dlen];

            buffer[0] = (byte)((Version & 0x03) << 6);
            buffer[0] |= (byte)(Padding ? 0x20 : 0);
            buffer[0] |= (byte)(Padding ? 0x20 : 0);
            // Only the low 4 bits hold the source count, so more than 15 entries give a wrong
            // count in the header while all entries are still written.
            buffer[0] |= (byte)(cslen & 0x0f);

            // Payload type takes 7 bits, and the marker takes the top bit.
            buffer[1] = (byte)(((byte)Payload) & 0x7f);
            buffer[1] |= (byte)(Marker ? 0x80 : 0);

            buffer[2] = (byte)(SequenceNumber >> 8);
            buffer[3] = (byte)(SequenceNumber);

            buffer[4] = (byte)(TimeStamp >> 24);
            buffer[5] = (byte)(TimeStamp >> 16);
            buffer[6] = (byte)(TimeStamp >> 8);
            buffer[7] = (byte)(TimeStamp);

            buffer[8] = (byte)(SynchronizingSource >> 24);
            buffer[9] = (byte)(SynchronizingSource >> 16);
            buffer[10] = (byte)(SynchronizingSource >> 8);
            buffer[11] = (byte)(SynchronizingSource);
            
            int offset = 12;
            for (int i = 0; i < cslen; ++i)
            {
                buffer[offset] = (byte)(ContributingSources[i] >> 24);
                buffer[offset + 1] = (byte)(ContributingSources[i] >> 16);
                buffer[offset + 2] = (byte)(ContributingSources[i] >> 8);
                buffer[offset + 3] = (byte)(ContributingSources[i]);
                offset += 4;
            }

            if (dlen != 0)
            {
                Buffer.BlockCopy(Data, 0, buffer, offset, dlen);
            }
            
            return buffer;   
        }

        /// <summary>
        /// Parses big-endian header fields; throws on fewer than 12 bytes, a set extension bit, or
        /// a source list longer than the buffer.
        /// </summary>
        public static RTPPacket FromByte(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 12)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte version = (byte)((buffer[0] >> 6) & 0x03);
            bool padding = ((buffer[0] >> 5) & 0x01) == 1;
            bool extension = ((buffer[0] >> 4) & 0x01) == 1;
            byte cc = (byte)(buffer[0] & 0x0f);

            bool marker = ((buffer[1] >> 7) & 0x01) == 1;
            byte pt = (byte)(buffer[1] & 0x7f);
            ushort seq = (ushort)((buffer[2] << 8) | buffer[3]);
            uint ts = ((uint)buffer[4] << 24) |
                      ((uint)buffer[5] << 16) |
                      ((uint)buffer[6] << 8) |
                      ((uint)buffer[7]);

            uint ssrc = ((uint)buffer[8] << 24) |
                        ((uint)buffer[9] << 16) |
                        ((uint)buffer[10] << 8) |
                        ((uint)buffer[11]);

            if (extension || (cc * 4 + 12) > buffer.Length)
            {
                throw new ArgumentException();
            }
            int count = 12;

            List<uint> csources = new List<uint>();
            for (int i = 0; i < cc; ++i)
            {
                csources.Add(((uint)buffer[count] << 24) |
                             ((uint)buffer[count + 1] << 16) |
                             ((uint)buffer[count + 2] << 8) |
                             ((uint)buffer[count + 3]));
                count += 4;
            }

            // Everything after the source list becomes Data, padding included when the padding bit
            // is set.
            byte[] data = new byte[buffer.Length - count];
            Buffer.BlockCopy(buffer, count, data, 0, data.Length);


            RTPPacket packet = new RTPPacket();
            packet.Version = version;
            packet.Padding = padding;
            packet.Marker = marker;
            packet.Payload = (PayloadType)pt;
            packet.SequenceNumber = seq;
            packet.TimeStamp = ts;
            packet.SynchronizingSource = ssrc;
            packet.ContributingSources = csources;
            packet.Data = data;


            return packet;
        }

        public enum PayloadType
        {
            /// <summary>
            ///  ITU-T G.711 PCM mu-Law audio 64 kbit/s
            /// </summary>
            PCMU = 0,
            /// <summary>
            /// European GSM Full Rate audio 13 kbit/s (GSM 06.10)
            /// </summary>
            GSM = 3,
            /// <summary>
            /// ITU-T G.723.1 audio
            /// </summary>
            G723 = 4,
            /// <summary>
            /// IMA ADPCM audio 32 kbit/s 8 kHz sample rate.
            /// </summary>
            DVI4_8K = 5,
            /// <summary>
            /// IMA ADPCM audio 64 kbit/s 16 kHz sample rate
            /// </summary>
            DVI4_16K = 6,
            /// <summary>
            /// Experimental Linear Predictive Coding audio 5.6 kbit/s 8 kHz sample rate (LPC)
            /// </summary>
            LPC = 7,
            /// <summary>
            /// ITU-T G.711 PCM A-Law audio 64 kbit/s
            /// </summary>
            PCMA = 8,
            /// <summary>
            /// ITU-T G.722 audio 64 kbit/s 8 kHz sample rate because of a mistake in the G.722 specification.
            /// </summary>
            G722 = 9,
            /// <summary>
            /// Linear PCM 16-bit audio 1411.2 kbit/s uncompressed, stereo 44,100 Hz sample rate (CD)
            /// </summary>
            L16Stereo = 10,
            /// <summary>
            /// Linear PCM 16-bit audio 705.6 kbit/s uncompressed, monaural 44,100 Hz sample rate.
            /// </summary>
            L16Mono = 11,
            /// <summary>
            /// Qualcomm Code Excited Linear Predictive Coding variable bit rate audio 
            /// </summary>
            QCELP = 12,
            /// <summary>
            /// ITU-T Recommendation G.711.1 RTP Payload for Comfort Noise Audio
            /// </summary>
            CN = 13,
            /// <summary>
            /// MPEG-1 or MPEG-2 audio only (RFC 3551)
            /// </summary>
            MPA = 14,
            /// <summary>
            /// ITU-T G.728 audio 16 kbit/s
            /// </summary>
            G728 = 15,
            /// <summary>
            /// IMA ADPCM audio 44100 bit/s 11.025 kHz sample rate. RFC 3551
            /// </summary>
            DVI4_11k25 = 16,
            /// <summary>
            /// IMA ADPCM audio 22050 bit/s 22.05 kHz sample rate. RFC 3551
            /// </summary>
            DVI4_22K50 = 17,
            /// <summary>
            ///  ITU-T G.729 and G.729a audio 8 kbit/s
            /// </summary>
            G729 = 18,
            /// <summary>
            /// Sun's CellB video RFC 2029
            /// </summary>
            CELB = 25,
            /// <summary>
            /// JPEG video RFC 2435
            /// </summary>
            JPEG = 26,
            /// <summary>
            /// ITU-T H.261 video RFC 4587
            /// </summary>
            H261 = 31,
            /// <summary>
            /// MPEG-1 and MPEG-2 video RFC 2250
            /// </summary>
            MPV = 32,
            /// <summary>
            /// ITU-T H.263 video  https://datatracker.ietf.org/doc/draft-ietf-mmusic-rfc2327bis/
            /// </summary>
            H263 = 34
        }
    }
}
