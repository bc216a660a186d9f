/*
 * Holds one bank booking and moves lists of bookings between formats. FromCSV maps a bank CSV
 * export by its German column headers, Merge unions two lists, and SaveList and LoadList store a
 * list as XML. BuildKey defines identity for both Merge and AreEqual: the booking day, amount,
 * bank code, account number, and text with spaces and newlines removed. Type and Payer take no
 * part in it.
 */
using System;
using System.Collections.Generic;
using LanteVio.Formats.CSV;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LanteVio.DataTypes
{
    public class Transfer
    {
        // Constructors

        public Transfer()
        {
        }

        // Public Properties
        public DateTime Date
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public float Value
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public string Payer
        {
            get;
            set;
        }

        public string AccountNumber
        {
            get;
            set;
        }

        public string AccountBlz
        {
            get;
            set;
        }

        // Static Methods

        public static List<Transfer> FromCSV(CSV csv)
        {
            List<Transfer> ret = new List<Transfer>();
            for (int i = 0; i < csv.Count; i++)
            {
                Transfer transfer = new Transfer();
                // Date and amount are parsed with the current culture. A column missing from the
                // file throws KeyNotFoundException from the CSV indexer.
                transfer.Date = DateTime.Parse(csv[i, "Valutadatum"]);
                transfer.Text = csv[i, "Verwendungszweck"];
                transfer.Type = csv[i, "Buchungstext"];

                transfer.Payer = csv[i, "Begünstigter/Zahlungspflichtiger"];
                transfer.AccountNumber = csv[i, "Kontonummer"];
                transfer.AccountBlz = csv[i, "BLZ"];
                transfer.Value = float.Parse(csv[i, "Betrag"]);
                ret.Add(transfer);
            }
            return ret;
        }

        private static string BuildKey(Transfer t)
        {
            // The key starts with the day as yyyyMMdd, and the amount is formatted in the current
            // culture. Text must not be null.
            return t.Date.Year.ToString() + t.Date.Month.ToString().PadLeft(2, '0') + t.Date.Day.ToString().PadLeft(2, '0') + "|" + t.Value + "|" + t.AccountBlz + "|" + t.AccountNumber + "|" + t.Text.Replace(" ", "").Replace(Environment.NewLine, "");
        }

        private static string NumberedKey(Transfer t, Dictionary<string, int> counts)
        {
            string key = BuildKey(t);
            int n;
            // For a new key, TryGetValue leaves n at 0, so the first booking with a key gets
            // suffix 0, the second gets 1, and so on.
            counts.TryGetValue(key, out n);
            counts[key] = n + 1;
            return key + "|" + n;
        }

        public static List<Transfer> Merge(IEnumerable<Transfer> t1, IEnumerable<Transfer> t2)
        {
            SortedList<string, Transfer> ret = new SortedList<string, Transfer>();

            // Each key is numbered by its count so far in its own list, so alike bookings within a
            // list are all kept, and t2 only adds those beyond the count in t1.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Transfer transfer in t1)
            {
                // Numbering makes every key unique within t1, so Add cannot meet a duplicate here.
                ret.Add(NumberedKey(transfer, counts), transfer);
            }
            counts.Clear();
            foreach (Transfer transfer in t2)
            {
                string key = NumberedKey(transfer, counts);
                // If t1 holds two alike bookings (suffixes 0 and 1) and t2 holds three, only the
                // third from t2 (suffix 2) is added.
                if (ret.ContainsKey(key))
                { }
                else
                    ret.Add(key, transfer);
            }
            // A SortedList orders by key, so the result is sorted by day first and not in input
            // order.
            return new List<Transfer>(ret.Values);
        }

        public static bool AreEqual(Transfer t1, Transfer t2)
        {
            return BuildKey(t1) == BuildKey(t2);
        }

        public static void SaveList(string fileName, List<Transfer> transfers)
        {
            // FileMode.Create overwrites an existing file.
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<Transfer>));
                serializer.Serialize(stream, transfers);
            }
        }

        public static List<Transfer> LoadList(string fileName)
        {
            List<Transfer> ret;
            using (FileStream stream = File.OpenRead(fileName))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<Transfer>));
                XmlReaderSettings settings = new XmlReaderSettings();
                // Reading fails on a file that holds a DTD, and with no resolver set, no external
                // resources are fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(stream, settings))
                    ret = (List<Transfer>)serializer.Deserialize(xmlReader);
            }
            return ret;
        }
    }
}
