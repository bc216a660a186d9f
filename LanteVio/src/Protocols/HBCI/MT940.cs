/*
 * Parses an MT940 account statement, as delivered over HBCI, into Transfer objects. The
 * constructor joins continuation lines into one item per ':tag:' line and passes each item to
 * OnItem, which sends :61: booking lines to OnPosition and :86: detail lines to OnDescription and
 * ignores all other tags. The two share _CurrentTransfer: OnPosition creates it with a date and a
 * signed amount, and the following OnDescription fills in the text fields, adds it to the list and
 * clears it. So a :61: with no :86: is dropped, and a :86: after a reversed or unreadable :61: is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LanteVio.DataTypes;

namespace LanteVio.Protocols.HBCI
{
    public class MT940
    {
        // Fields
        private Transfer _CurrentTransfer;
        private List<Transfer> _Transfers;


        // Constructors
        public MT940(TextReader reader)
        {
            _Transfers = new List<Transfer>();

            string segment = "";

            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                    break;

                // An empty line or a lone '-' flushes the pending item, so that item is not joined
                // to the next tag.
                if (string.IsNullOrEmpty(line) || line == "-")
                {
                    if (!string.IsNullOrEmpty(segment))
                        OnItem(segment);

                    segment = "";

                    OnNew();
                }

                if (line.StartsWith(":"))
                {
                    if (!string.IsNullOrEmpty(segment))
                        OnItem(segment);
                    segment = "";
                }

                // A line not starting with ':' continues the previous tag and is appended with no
                // separator, so ":86:...?20Text" followed by "?21More" becomes one item.
                segment += line;
            }

            if (!string.IsNullOrEmpty(segment))
                OnItem(segment);
        }

        // Private Methods
        private static void GetPositionType(string type, out bool income, out bool revoke, out string remaining)
        {
            // C means credit and D means debit; RC and RD are their reversals. Any other mark
            // throws.
            if (type.StartsWith("C"))
            {
                income = true;
                revoke = false;
                remaining = type.Substring(1);
            }
            else if (type.StartsWith("D"))
            {
                income = false;
                revoke = false;
                remaining = type.Substring(1);
            }
            else if (type.StartsWith("RC"))
            {
                income = true;
                revoke = true;
                remaining = type.Substring(2);
            }
            else if (type.StartsWith("RD"))
            {
                income = false;
                revoke = true;
                remaining = type.Substring(2);
            }
            else
                throw new Exception();
        }

        private void OnPosition(string position)
        {
            _CurrentTransfer = null;
            int year, month, day, entryMonth, entryDay;
            // YYMMDD, then the optional entry date MMDD, whose two digit pairs are parsed but
            // never used.
            int dateLength = position.Length > 6 && char.IsDigit(position[6]) ? 10 : 6;
            if (position.Length >= dateLength && int.TryParse(position.Substring(0, 2), out year) && int.TryParse(position.Substring(2, 2), out month) && int.TryParse(position.Substring(4, 2), out day) && (dateLength == 6 || (int.TryParse(position.Substring(6, 2), out entryMonth) && int.TryParse(position.Substring(8, 2), out entryDay))))
            {
                bool income, revoke;
                string remaining;
                GetPositionType(position.Substring(dateLength), out income, out revoke, out remaining);

                if (revoke) // Nicht nochmal die Sachen einlesen, die eh schon verbucht wurden.
                    return;

                // The amount ends at the first 'N'. It follows the optional funds code letter: both
                // "R123,45NTRF" and "123,45NTRF" give "123,45".
                int amountEnd = remaining.IndexOf("N");
                if (remaining.Length >= 5 && amountEnd != -1)
                {
                    _CurrentTransfer = new Transfer();
                    // The two-digit year is read as 20YY, and an invalid month or day throws from
                    // DateTime.
                    _CurrentTransfer.Date = new DateTime(year + 2000, month, day);
                    int start = char.IsDigit(remaining[0]) ? 0 : 1;
                    // MT940 always writes a decimal comma, whatever the reader's culture.
                    _CurrentTransfer.Value = float.Parse(remaining.Substring(start, amountEnd - start), CultureInfo.GetCultureInfo("de-DE"));
                    // Debits become negative, so Value carries the sign.
                    if (!income)
                        _CurrentTransfer.Value = -_CurrentTransfer.Value;
                }
            }
        }

        // Public Properties

        public IEnumerable<Transfer> Transfers
        {
            get
            {
                return _Transfers;
            }
        }

        private void OnDescription(string description)
        {
            if (_CurrentTransfer == null)
                return;

            // Splits the text into ?NN subfields keyed by their two-digit number, and anything
            // before the first '?' is dropped. For example, "166?00GUTSCHRIFT?20Line one?21Line
            // two" gives {0: "GUTSCHRIFT", 20: "Line one", 21: "Line two"}.
            Dictionary<int, string> parts = new Dictionary<int, string>();
            int currentPart = -1;
            string currentString = "";

            bool foundFirst = false;
            bool foundSecond = false;
            bool foundAnyDigit = false;

            foreach (char c in description)
            {
                if (foundSecond)
                {
                    // The two characters after '?' must be digits or int.Parse throws, and a
                    // repeated subfield number makes parts.Add throw.
                    currentPart = (currentPart * 10) + int.Parse(c + "");
                    foundSecond = false;
                    foundAnyDigit = true;
                }
                else if (foundFirst)
                {
                    currentPart = int.Parse(c + "");
                    foundFirst = false;
                    foundSecond = true;
                }
                else if (c == '?')
                {
                    if (!string.IsNullOrEmpty(currentString))
                        parts.Add(currentPart, currentString);

                    foundAnyDigit = false;
                    foundFirst = true;
                    currentString = "";
                    currentPart = -1;
                }
                else if (foundAnyDigit)
                {
                    currentString += c;
                }
            }
            if (!string.IsNullOrEmpty(currentString) && currentPart != -1)
                parts.Add(currentPart, currentString);

            if (parts.ContainsKey(0))
                _CurrentTransfer.Type = parts[0];

            _CurrentTransfer.Text = "";
            // Purpose lines ?20 to ?29, then ?60 to ?63, are joined with newlines. Each run stops
            // at the first missing number, so a gap drops the lines after it.
            for (int i = 20; parts.ContainsKey(i) && i <= 29; i++)
                _CurrentTransfer.Text += parts[i] + Environment.NewLine;

            if (parts.ContainsKey(30))
                _CurrentTransfer.AccountBlz = parts[30];
            if (parts.ContainsKey(31))
                _CurrentTransfer.AccountNumber = parts[31];
            if (parts.ContainsKey(32))
                _CurrentTransfer.Payer = parts[32];

            // ?33 continues the name with no separator. If only ?33 is present, the null Payer
            // joins as empty.
            if (parts.ContainsKey(33))
                _CurrentTransfer.Payer += parts[33];

            for (int i = 60; parts.ContainsKey(i) && i <= 63; i++)
                _CurrentTransfer.Text += parts[i] + Environment.NewLine;

            // Removes the newline left after the last joined line.
            if (_CurrentTransfer.Text.EndsWith(Environment.NewLine))
                _CurrentTransfer.Text = _CurrentTransfer.Text.Remove(_CurrentTransfer.Text.Length - Environment.NewLine.Length);

            _Transfers.Add(_CurrentTransfer);

            _CurrentTransfer = null;
        }

        private void OnNew()
        {
        }

        /// <summary>
        /// Tags are matched only at the start of the item.
        /// </summary>
        private void OnItem(string item)
        {
            string position = ":61:";
            string content = ":86:";

            if (item.StartsWith(position))
            {
                OnPosition(item.Substring(position.Length));
            }
            if (item.StartsWith(content))
            {
                OnDescription(item.Substring(content.Length));
            }
        }
    }
}
