/*
 * Models an SDP session description as session-level fields plus a list of media sections, and
 * converts it to and from text. Parse splits the text into key=value lines and routes each by its
 * one-letter key, attaching "a" lines to the most recent "m" section. ToString writes the fields
 * back in a fixed order with CRLF separators. MediaAttribute parses and formats the body of one
 * "m" line, and the two example methods run Parse on fixed text.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.SDP
{
    public class SDPPacket
    {
        /// <summary>
        /// Every list starts empty so ToString can enumerate them without null checks;
        /// single-valued fields stay null until set.
        /// </summary>
        public SDPPacket()
        {
            EMails = new List<string>();
            Phone = new List<string>();
            BandwidthInfo = new List<string>();
            RepeatTime = new List<string>();
            Attributes = new List<string>();
            MediaAttributes = new List<MediaAttribute>();
        }

        #region Properties
        public string Version { get; set; }
        public string SessionID { get; set; }
        public string SessionName { get; set; }
        public string SessionInfo { get; set; }
        public string Uri { get; set; }
        public List<string> EMails { get; set; }
        public List<string> Phone { get; set; }
        public string ConnectionInfo { get; set; }
        public List<string> BandwidthInfo { get; set; }
        public string Time { get; set; }
        public List<string> RepeatTime { get; set; }
        public string TimeZone { get; set; }
        public string Key { get; set; }
        public List<string> Attributes { get; set; }
        public List<MediaAttribute> MediaAttributes { get; set; }
        #endregion

        #region Serialization

        /// <summary>
        /// Writes keys in a fixed order: v, o, s, i, u, each e, each p, c, each b, t, each r, z, k,
        /// each session a, then every media section as its m line followed by its own a lines. Each
        /// entry goes to Common.AppendIfNotNull with its key and a CRLF separator.
        /// </summary>
        public override string ToString()
        {
            string packet = "";
            string seperator = "\r\n";

            packet = Common.AppendIfNotNull(packet, "v", Version, true, seperator);
            packet = Common.AppendIfNotNull(packet, "o", SessionID, true, seperator);
            packet = Common.AppendIfNotNull(packet, "s", SessionName, true, seperator);
            packet = Common.AppendIfNotNull(packet, "i", SessionInfo, true, seperator);
            packet = Common.AppendIfNotNull(packet, "u", Uri, true, seperator);
            foreach (var email in EMails)
                packet = Common.AppendIfNotNull(packet, "e", email, true, seperator);
            foreach (var phone in Phone)
                packet = Common.AppendIfNotNull(packet, "p", phone, true, seperator);
            packet = Common.AppendIfNotNull(packet, "c", ConnectionInfo, true, seperator);
            foreach (var band in BandwidthInfo)
                packet = Common.AppendIfNotNull(packet, "b", band, true, seperator);
            packet = Common.AppendIfNotNull(packet, "t", Time, true, seperator);
            foreach (var repeat in RepeatTime)
                packet = Common.AppendIfNotNull(packet, "r", repeat, true, seperator);
            packet = Common.AppendIfNotNull(packet, "z", TimeZone, true, seperator);
            packet = Common.AppendIfNotNull(packet, "k", Key, true, seperator);
            foreach (var attr in Attributes)
                packet = Common.AppendIfNotNull(packet, "a", attr, true, seperator);

            foreach (var media in MediaAttributes)
            {
                packet = Common.AppendIfNotNull(packet, "m", media.ToString(), true, seperator);
                // Each media section's Attributes must be non-null here; Parse assigns it, but
                // neither MediaAttribute constructor does.
                foreach (var attr in media.Attributes)
                    packet = Common.AppendIfNotNull(packet, "a", attr, true, seperator);
            }
            // One more CRLF follows whatever was appended, so the text ends with an empty line.
            return packet + seperator;
        }
        #endregion

        #region Examples
        /// <summary>
        /// Holds the body of one "m" line: media kind, port, transport and numeric format codes,
        /// plus the "a" lines that follow it.
        /// </summary>
        public class MediaAttribute
        {
            public enum Media
            {
                Audio,
                Video
            }

            public enum Transport
            {
                RTP
            }

            public MediaAttribute()
            {

            }

            public MediaAttribute(string line)
            {
                // Example: "audio 7078 RTP/AVP 0 8 101" gives Audio, port 7078, RTP and codes 0,
                // 8, 101; runs of spaces collapse because empty entries are removed.
                var parts = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // At least four tokens are needed, so a line must list one or more format codes;
                // fewer throws ArgumentOutOfRangeException.
                if (parts.Length <= 3)
                    throw new ArgumentOutOfRangeException();

                int port;
                if (!int.TryParse(parts[1], out port))
                    throw new ArgumentOutOfRangeException();
                Port = port;

                MediaType = ParseMediaName(parts[0]);
                TransportType = ParseTransportName(parts[2]);

                CodecTypes = new List<int>();
                // Codes after the transport must be integers; int.Parse throws FormatException
                // here, unlike the port check above.
                for (int i = 3; i < parts.Length; i++)
                    CodecTypes.Add(int.Parse(parts[i]));
            }

            /// <summary>
            /// Inverse of the line constructor: codes are written in list order, each after one
            /// space, so the example above is written back unchanged. CodecTypes must be set first
            /// when the parameterless constructor was used.
            /// </summary>
            public override string ToString()
            {
                string item = GetMediaName(MediaType) + " " + Port.ToString() + " " + GetTransportName(TransportType);
                foreach (int i in CodecTypes)
                    item += " " + i.ToString();
                return item;
            }


            /// <summary>
            /// Only "RTP/AVP" is recognised, matched case-sensitively; any other transport throws,
            /// which also makes the line constructor throw.
            /// </summary>
            public static Transport ParseTransportName(string transport)
            {
                switch (transport)
                {
                    case "RTP/AVP":
                        return Transport.RTP;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            public static string GetTransportName(Transport type)
            {
                switch (type)
                {
                    case Transport.RTP:
                        return "RTP/AVP";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            public static string GetMediaName(Media type)
            {
                switch (type)
                {
                    case Media.Audio:
                        return "audio";
                    case Media.Video:
                        return "video";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Matching is case-sensitive: "Audio" throws ArgumentOutOfRangeException just like an
            /// unknown name.
            /// </summary>
            public static Media ParseMediaName(string media)
            {
                switch (media)
                {
                    case "audio":
                        return Media.Audio;
                    case "video":
                        return Media.Video;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            public Media MediaType { get; set; }
            public int Port { get; set; }
            public Transport TransportType { get; set; }
            public List<int> CodecTypes { get; set; }
            public List<string> Attributes { get; set; }
        }

        /// <summary>
        /// Fixed text with one audio section carrying three format codes and four a lines, then a
        /// video section on port 0 whose a=inactive line attaches to it rather than to the session.
        /// </summary>
        public static SDPPacket ExampleAudio()
        {
            return Parse("v=0\r\no=jdoe 890 890 IN IP4 192.168.2.20\r\ns=Talk\r\nc=IN IP4 192.168.2.20\r\nt=0 0\r\nm=audio 7078 RTP/AVP 0 8 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-11\r\nm=video 0 RTP/AVP 0\r\na=inactive\r\n");
        }

        /// <summary>
        /// Same shape with a video section on port 9078 using format 96; its fmtp value contains
        /// later = characters, which Parse keeps because it splits only at the first one.
        /// </summary>
        public static SDPPacket ExampleAudioVideo()
        {
            return Parse("v=0\r\no=sip 123456 654321 IN IP4 192.168.2.25\r\ns=A conversation\r\nc=IN IP4 192.168.2.25\r\nt=0 0\r\nm=audio 7078 RTP/AVP 0 8 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\na=rtpmap:101 telephone-event/8000\r\nm=video 9078 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1; sprop-parameter-sets=Z0IAHqtAoPyA,aM44gA==\r\n");
        }

        #endregion

        #region Deserialization
        /// <summary>
        /// Lines may end in CRLF, CR or LF, and blank lines are dropped. Keys the switch does not
        /// list are skipped, and a repeated single-valued key such as s keeps only its last value.
        /// </summary>
        public static SDPPacket Parse(string packet)
        {
            SDPPacket item = new SDPPacket();
            item.EMails = new List<string>();
            item.Phone = new List<string>();
            item.BandwidthInfo = new List<string>();
            item.RepeatTime = new List<string>();
            item.Attributes = new List<string>();
            item.MediaAttributes = new List<MediaAttribute>();

            // Tracks the most recent m section; null means a lines still belong to the session.
            MediaAttribute media = null;
            string[] lines = packet.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Split at the first '=' only, so "a=fmtp:96 x=1" gives key a and value "fmtp:96
                // x=1"; a line with no '=' rejects the whole packet.
                int pos = line.IndexOf('=');
                if (pos == -1)
                    throw new ArgumentOutOfRangeException("packet");

                string name = line.Substring(0, pos);
                string value = line.Substring(pos + 1);
                switch (name)
                {
                    case "v":
                        item.Version = value;
                        break;
                    case "o":
                        item.SessionID = value;
                        break;
                    case "s":
                        item.SessionName = value;
                        break;
                    case "i":
                        item.SessionInfo = value;
                        break;
                    case "u":
                        item.Uri = value;
                        break;
                    case "e":
                        item.EMails.Add(value);
                        break;
                    case "p":
                        item.Phone.Add(value);
                        break;
                    case "c":
                        item.ConnectionInfo = value;
                        break;
                    case "b":
                        item.BandwidthInfo.Add(value);
                        break;
                    case "t":
                        item.Time = value;
                        break;
                    case "r":
                        item.RepeatTime.Add(value);
                        break;
                    case "z":
                        item.TimeZone = value;
                        break;
                    case "k":
                        item.Key = value;
                        break;
                    case "a":
                        if (media == null)
                            item.Attributes.Add(value);
                        else
                            media.Attributes.Add(value);
                        break;
                    case "m":
                        // The value goes through the MediaAttribute line constructor, so a
                        // malformed m line throws out of Parse; its Attributes list is created
                        // here because that constructor leaves it unset.
                        media = new MediaAttribute(value);
                        media.Attributes = new List<string>();
                        item.MediaAttributes.Add(media);
                        break;
                }
            }

            return item;
        }
        #endregion
    }
}
