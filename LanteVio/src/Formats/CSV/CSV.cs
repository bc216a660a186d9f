/*
 * Reads a semicolon-separated file whose fields are each wrapped in double quotes. The first line
 * gives the column names, and each column is stored as its own list, so this[row, key] returns one
 * cell. Reading stops at the end of input or at the first line whose field count differs from the
 * header's, and Count holds the number of rows read before that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LanteVio.Formats.CSV
{
    public class CSV
    {
        private Dictionary<string, List<string>> _Data;
        private int _Count;

        public CSV(TextReader reader)
        {
            _Data = new Dictionary<string, List<string>>();
            List<List<string>> fields = new List<List<string>>();

            string[] line = GetLine(reader);
            if (line == null)
                throw new Exception(); // Keine erste Zeile

            foreach (string key in line)
            {
                List<string> newEntry = new List<string>();
                fields.Add(newEntry);
                // A duplicate header name makes Dictionary.Add throw.
                _Data.Add(key, newEntry);
            }

            _Count = 0;
            while (true)
            {
                string[] data = GetLine(reader);
                // A blank line yields one field, so it ends reading unless the header has a single
                // column.
                if (data == null || data.Length != fields.Count)
                    break;
                for (int i = 0; i < data.Length; i++)
                    fields[i].Add(data[i]);
                _Count++;
            }

        }

        private static string[] GetLine(TextReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
                return null;

            // Splits on the ";" between two quoted fields, then cuts the first character of the
            // first field and the last character of the last field, so "a";"b" gives a and b.
            string[] fields = line.Split(new string[] { "\";\"" }, StringSplitOptions.None);

            if (fields.Length>0)
            {
                if (fields[0].Length > 0)
                    fields[0] = fields[0].Substring(1);
                if (fields[fields.Length - 1].Length > 0)
                    fields[fields.Length - 1] = fields[fields.Length - 1].Substring(0, fields[fields.Length - 1].Length - 1);
            }
            return fields;
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return _Data.Keys;
            }
        }

        public string this[int index, string key]
        {
            get
            {
                return _Data[key][index];
            }
        }

        public int Count
        {
            get
            {
                return _Count;
            }
        }
    }
}
