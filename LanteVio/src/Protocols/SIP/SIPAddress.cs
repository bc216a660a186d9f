/*
 * Holds a SIP address and converts it between text and fields. ParseSingle accepts either a bare
 * "sip:" form or an angle-bracket form followed by trailing text, and hands the part after "sip:"
 * to ParseHostPart. Parse reads a list made of a quoted count followed by space-separated
 * addresses. ToString rebuilds the text from the fields, and equality and hashing both go through
 * that rebuilt string.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.SIP
{
    public class SIPAddress
    {
        public SIPAddress()
        {
        }

        public string HostName { get; set; }
        public int HostPort { get; set; }
        public string HostAppendix { get; set; }
        public string Appendix { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Records whether the parsed text carried a port; ToString prints the port only when this
        /// is true.
        /// </summary>
        public bool HostPortSpecified { get; set; }

        /// <summary>
        /// Always writes "@" and the port, even when UserName is empty or no port was given; for
        /// example, user "u", host "h" and port 5060 give "sip:u@h:5060".
        /// </summary>
        public string GetSipAddressString()
        {
            return string.Format("sip:{0}@{1}:{2}", UserName, HostName, HostPort);
        }

        public string GetAddressString()
        {
            return string.Format("{0}:{1}", HostName, HostPort);
        }

        /// <summary>
        /// Example: user "u", host "h", HostPortSpecified true, port 5070, HostAppendix
        /// "transport=udp" and Appendix ";tag=1" give "&lt;sip:u@h:5070;transport=udp&gt;;tag=1".
        /// Brackets are added only when Appendix is non-empty.
        /// </summary>
        public override string ToString()
        {
            string address = "sip:";
            if (!string.IsNullOrEmpty(UserName))
            {
                address += UserName + "@";
            }

            address += HostName;

            if (HostPortSpecified)
            {
                address += ":" + HostPort;
            }

            if (!string.IsNullOrEmpty(HostAppendix))
            {
                address += ";" + HostAppendix;
            }
            if (!string.IsNullOrEmpty(Appendix))
            {
                address = "<" + address + ">" + Appendix;
            }

            return address;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Compares the rebuilt strings, so any object whose ToString yields the same text counts
        /// as equal, including a plain string.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ToString().Equals(obj.ToString());
        }

        /// <summary>
        /// Example: "sip:u@h:5070;transport=udp" gives user "u", host "h", port 5070 (specified)
        /// and host appendix "transport=udp". Input that does not start with "sip:" gives null.
        /// </summary>
        private static SIPAddress ParseHostPart(string input)
        {
            const string SIPSTART = @"sip:";

            if (!input.StartsWith(SIPSTART))
            {
                return null;
            }

            string hostpart = input.Substring(SIPSTART.Length);
            string[] parts = hostpart.Split('@');
            string userPart = null;
            string[] hostFields = null;
            if (parts.Length == 1)
            {
                userPart = null;
                hostFields = parts[0].Split(';');
            }
            // Input with more than one '@' matches neither case, so hostFields stays null and the
            // method returns null.
            if (parts.Length == 2)
            {
                userPart = parts[0];
                hostFields = parts[1].Split(';');
            }

            if (hostFields == null || hostFields.Length < 1)
            {
                return null;
            }

            string[] hostport = hostFields[0].Split(':');
            if (hostport.Length < 1)
            {
                return null;
            }

            string host = hostport[0];
            string port;
            int portNumber;
            bool portSpecified;
            if (hostport.Length >= 2)
            {
                port = hostport[1];
                portSpecified = true;
            }
            else
            {
                // With no port in the text, the port defaults to 5060 but is flagged as
                // unspecified, so ToString leaves it out.
                port = @"5060";
                portSpecified = false;
            }

            // A port that is not a number, such as "h:abc", makes the whole parse fail with null.
            if (!int.TryParse(port, out portNumber))
            {
                return null;
            }

            string hostappendix = "";
            // Rejoins every field after the host with ';', so "h;a;b" keeps "a;b" as the host
            // appendix.
            for (int i = 1; i < hostFields.Length; ++i)
            {
                if (hostappendix == "")
                {
                    hostappendix = hostFields[i];
                }
                else
                {
                    hostappendix += ";" + hostFields[i];
                }
            }

            SIPAddress sipAddress = new SIPAddress();
            sipAddress.HostName = host;
            sipAddress.HostPort = portNumber;
            sipAddress.HostAppendix = hostappendix;
            sipAddress.HostPortSpecified = portSpecified;
            sipAddress.UserName = userPart;
            return sipAddress;
        }

        public static SIPAddress ParseSingle(string input)
        {
            const string SIPSTART = @"<sip:";
            const string APPENDIXSTART = @">";

            // Looks for the first '>' anywhere in the input; it is only used in the angle-bracket
            // branch.
            int appendixStart = input.IndexOf(APPENDIXSTART);

            SIPAddress sipAddress;
            if (!input.StartsWith(SIPSTART))
            {
                sipAddress = ParseHostPart(input);
            }
            else
            {
                if (appendixStart < 0)
                {
                    return null;
                }

                // Drops the leading '<' and stops just before '>', so "<sip:u@h>;tag=1" parses
                // "sip:u@h" and keeps ";tag=1" as the Appendix.
                sipAddress = ParseHostPart(input.Substring(1, appendixStart - 1));
                if (sipAddress == null)
                {
                    return null;
                }
                string appendix = input.Substring(appendixStart + APPENDIXSTART.Length);
                sipAddress.Appendix = appendix;
            }
            return sipAddress;
        }
        
        /// <summary>
        /// Expected shape: a quoted count, a quote followed by a space, then that many
        /// space-separated addresses, for example "\"2\" sip:a@h &lt;sip:b@h&gt;;tag=x". Null
        /// input, a missing quote, a non-numeric count or a count mismatch each return an empty
        /// array.
        /// </summary>
        public static SIPAddress[] Parse(string input)
        {
            if (input == null)
            {
                return new SIPAddress[0];
            }

            const string COUNTSTART = "\"";
            const string COUNTEND = "\" ";
            int countStart = input.IndexOf(COUNTSTART);
            if (countStart == -1)
            {
                return new SIPAddress[0];
            }
            // The search starts one past the opening quote, so the closing `" ` cannot match that
            // opening quote.
            int countEnd = input.IndexOf(COUNTEND, countStart + 1);
            if (countEnd == -1)
            {
                return new SIPAddress[0];
            }

            int count;
            if (!int.TryParse(input.Substring(countStart + 1, countEnd - countStart - 1), out count))
            {
                return new SIPAddress[0];
            }

            string[] elems = input.Substring(countEnd + COUNTEND.Length).Split(new string[]{" "}, StringSplitOptions.RemoveEmptyEntries);
            if (elems.Length != count)
            {
                return new SIPAddress[0];
            }

            List<SIPAddress> result = new List<SIPAddress>();
            foreach (string elem in elems)
            {
                // An element that ParseSingle cannot parse is stored as null at its position, so
                // the array length still equals the count.
                result.Add(ParseSingle(elem));
            }
            return result.ToArray();
        }
    }
}
