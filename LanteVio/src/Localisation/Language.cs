/*
 * Translates program strings through one shared TSFile, looking each string up in the context
 * named "program". Load swaps in a file that was read from disk, and Save writes the current file
 * back out.
 */
using System;
using System.Xml.Serialization;

namespace LanteVio.Localisation
{
    public static class Language
    {
        /// <summary>
        /// Starts as an empty file, so Translate returns its input unchanged until Load is called.
        /// </summary>
        private static TSFile _File = new TSFile();
        public static void Load(string fileName)
        {
            _File = TSFile.FromFile(fileName);
        }
        public static void Save(string fileName)
        {
            _File.ToFile(fileName);
        }
        public static string Translate(string s)
        {
            // The lookup has a side effect: an unknown context or source is added to the file with
            // an empty translation. Save then writes these entries out.
            string ret = _File["program"][s];
            if (String.IsNullOrEmpty(ret))
                return s;
            return ret;
        }
        public static string Translate(string s, params object[] args)
        {
            // The translated text is used as the format string, so it must keep the same {0}-style
            // placeholders as the source.
            return String.Format(Translate(s), args);
        }
    }
}
