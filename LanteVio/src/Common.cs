/*
 * Holds static helpers that the rest of the program shares: hex conversion between byte arrays and
 * strings, stream copying, euro and timestamp formatting, key=value list building, semicolon CSV
 * lines, and conversion between integer lists and range strings such as "1-3,5". The methods stand
 * alone except for short chains: the AppendIfNotNull overloads fill in defaults, ByteArrayToString
 * and ByteArrayToHexCode delegate to their fuller forms, and ConvertHexString and GetAllBytes
 * parse each digit pair through GetHexByte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace LanteVio
{
    public static class Common
    {
        /// <summary>
        /// Writes two lowercase hex digits per byte with no separator, so {0x0A, 0xFF} gives "0aff"
        /// and an empty array gives "".
        /// </summary>
        public static string GetHexString(byte[] data)
        {
            string ret = "";
            foreach (byte b in data)
                ret += b.ToString("X2").ToLower();
            return ret;
        }

        public static void CopyStream(Stream src, Stream dest)
        {
            // Uses a 128 KiB buffer that is reused for every read. The loop ends when Read returns
            // 0 at the end of src, and neither stream is closed or rewound.
            byte[] buffer = new byte[0x20000];
            while (true)
            {
                int len = src.Read(buffer, 0, buffer.Length);
                if (len <= 0)
                    break;

                dest.Write(buffer, 0, len);
            }
        }

        public static string GetCurrency(double value)
        {
            // Adds the euro sign with no space: 3.456 gives "3.46€", and the decimal mark follows
            // the current culture.
            return GetCurrencyRaw(value) + "€";
        }

        public static string GetCurrencyRaw(double value)
        {
            // Math.Round rounds halves to even by default, and the format then pads to two
            // decimals, so 5 gives "5.00".
            return Math.Round(value, 2).ToString("0.00");
        }

        public static string GetAbsoluteFileName(string fileName)
        {
            // Resolves the name against the folder of the executing assembly rather than the
            // working directory. Path.Combine returns a rooted fileName unchanged.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
        }

        public static string AppendIfNotNull(string original, string key, string value)
        {
            return AppendIfNotNull(original, key, value, false);
        }

        public static string AppendIfNotNull(string original, string key, string value, bool disableQuote)
        {
            return AppendIfNotNull(original, key, value, disableQuote, ", ");
        }

        /// <summary>
        /// A null value returns original unchanged, while an empty string is still added. For
        /// example, ("a=\"1\"", "b", "2") gives a="1", b="2", and with disableQuote it gives a="1",
        /// b=2.
        /// </summary>
        public static string AppendIfNotNull(string original, string key, string value, bool disableQuote, string itemSeperator)
        {
            if (value == null)
                return original;
            string append;
            if (disableQuote)
                append = key + "=" + value;
            else
                append = key + "=\"" + value + "\"";

            if (string.IsNullOrEmpty(original))
                return append;
            else
                return original + itemSeperator + append;
        }

        public static string GetDateTimeString(DateTime dateTime)
        {
            // Joins year, month, day, hour, minute and second with dashes. Every part except the
            // year is padded to two digits, so the result holds no colons or spaces.
            return dateTime.Year + "-" + dateTime.Month.ToString().PadLeft(2, '0') + "-" + dateTime.Day.ToString().PadLeft(2, '0') + "-" + dateTime.Hour.ToString().PadLeft(2, '0') + "-" + dateTime.Minute.ToString().PadLeft(2, '0') + "-" + dateTime.Second.ToString().PadLeft(2, '0');
        }

        public static string ByteArrayToString(byte[] buffer)
        {
            if (buffer == null)
                return "";
            return ByteArrayToString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes uppercase hex pairs separated by single spaces, so {0x0A, 0xFF} gives "0A FF".
        /// Reading starts at offset and continues for count bytes without checking them against the
        /// array length.
        /// </summary>
        public static string ByteArrayToString(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                return "";

            StringBuilder ret = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (ret.Length > 0)
                    ret.Append(" ");
                ret.Append(buffer[offset + i].ToString("X").PadLeft(2, '0'));
            }
            return ret.ToString();
        }

        /// <summary>
        /// Spaces are dropped before the digits are paired, so "0A FF" and "0AFF" both give {0x0A,
        /// 0xFF}. A trailing odd digit is ignored, and a non-hex character makes GetHexByte throw.
        /// </summary>
        public static byte[] ConvertHexString(string hex)
        {
            List<byte> bytes = new List<byte>();
            Queue<char> digits = new Queue<char>();
            foreach (char c in hex)
            {
                if (c != ' ')
                    digits.Enqueue(c);
            }

            while (digits.Count >= 2)
            {
                bytes.Add(GetHexByte("" + digits.Dequeue() + digits.Dequeue()));
            }
            return bytes.ToArray();
        }

        public static byte GetHexByte(string hex)
        {
            return byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Writes source-style byte literals such as "0x0A, 0xFF". It breaks the line after every
        /// eighth byte, but not after the last byte.
        /// </summary>
        public static string ByteArrayToHexCode(byte[] data, bool appendNewLine)
        {
            string ret = "";
            for (int i = 0; i < data.Length; i++)
            {
                ret += "0x" + string.Format("{0:X2}", data[i]);
                if (i != data.Length - 1)
                {
                    ret += ", ";
                    if ((i % 8) == 7)
                        ret += Environment.NewLine;
                }
            }
            if (appendNewLine)
                return ret + Environment.NewLine;
            return ret;
        }

        public static string ByteArrayToHexCode(byte[] data)
        {
            return ByteArrayToHexCode(data, true);
        }

        public static byte[] GetAllBytes(Queue<string> parts)
        {
            // Strips every "0x" and joins the parts with no separator before pairing the digits,
            // so {"0x0A", "0xFF"} gives {0x0A, 0xFF}.
            string str = "";
            foreach (string p in parts)
                str += p.Replace("0x", "");
            return ConvertHexString(str);
        }

        /// <summary>
        /// Collapses ascending runs, so {1,2,3,5,7,8} gives "1-3,5,7-8", and null or empty input
        /// gives "". The output is the reverse of ParseIntRange.
        /// </summary>
        public static string IntRangeToString(IEnumerable<int> range)
        {
            string ret = "";
            if (range != null)
            {
                int last = -1;
                bool inRun = false;
                foreach (int i in range)
                {
                    // The ret != "" test keeps a first element of 0 from counting as the
                    // continuation of last = -1.
                    if (i == last + 1 && ret != "")
                        inRun = true;
                    else
                    {
                        if (inRun)
                        {
                            ret += "-" + last;
                            inRun = false;
                        }
                        if (ret != "")
                            ret += ",";
                        ret += i.ToString();
                    }
                    last = i;
                }
                if (inRun)
                {
                    ret += "-" + last;
                    inRun = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins the fields with ';', wraps each one in quotes through CsvEscape, and ends the line
        /// with a newline. A null field becomes empty with no quotes.
        /// </summary>
        public static string CsvLine(params string[] data)
        {
            string ret = "";
            foreach (string s in data)
            {
                if (ret != "")
                    ret += ";";
                ret += CsvEscape(s);
            }
            return ret + Environment.NewLine;
        }

        public static string CsvEscape(string data)
        {
            if (data == null)
                return "";
            // Replaces only Environment.NewLine sequences with spaces and doubles any quotes, so
            // a"b becomes "a""b".
            return "\"" + data.Replace(Environment.NewLine, " ").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Parses comma lists with dash ranges, so "1-3,5" gives [1,2,3,5]. Pieces that
        /// int.TryParse rejects are skipped, and surrounding whitespace is allowed.
        /// </summary>
        public static List<int> ParseIntRange(string input)
        {
            List<int> ret = new List<int>();

            int number;
            string current = "";
            int lastNumber = -1;
            bool isRange = false;


            foreach (char c in input)
            {
                if (c == ',')
                {
                    if (int.TryParse(current, out number))
                    {
                        // A pending dash makes this number the end of a range; the start was
                        // already added at the dash. So "1-3" adds 2 and 3 here, and a reversed
                        // range such as "5-3" adds nothing beyond 5.
                        if (lastNumber != -1 && isRange != false)
                        {
                            for (int i = lastNumber + 1; i <= number; i++)
                                ret.Add(i);
                            isRange = false;
                        }
                        else
                            ret.Add(number);
                        lastNumber = number;
                    }
                    current = "";
                }
                else if (c == '-')
                {
                    if (int.TryParse(current, out number))
                    {
                        lastNumber = number;
                        ret.Add(number);
                    }
                    isRange = true;
                    current = "";
                }
                else
                {
                    current += c;
                }
            }

            if (int.TryParse(current, out number))
            {
                if (isRange && lastNumber != -1)
                {
                    for (int i = lastNumber + 1; i <= number; i++)
                        ret.Add(i);
                    isRange = false;
                }
                else
                    ret.Add(number);
            }


            return ret;
        }

        public static bool IsLinux
        {
            get
            {
                int p = (int)Environment.OSVersion.Platform;
                // The values 4 and 6 are PlatformID.Unix and PlatformID.MacOSX, and 128 is the
                // value older Mono runtimes reported for Unix, so macOS also counts here.
                return (p == 4) || (p == 6) || (p == 128);
            }
        }
    }
}
