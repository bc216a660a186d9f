/*
 * Stores one settings object of type T per machine and user in "settings.xml", serialised as XML.
 * GetSettings prefers an entry for this exact machine, then an entry whose machine or user is left
 * blank (null). Save overwrites the exact-machine entry or appends a new entry stamped with the
 * current machine and user.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace LanteVio
{
    public class SettingFile<T>
    {
        public class SettingEntry<U>
        {
            public SettingEntry()
            {
            }

            /// <summary>
            /// Stamps the entry with the current machine and user names. The parameterless
            /// constructor leaves them null, which the XML serializer needs.
            /// </summary>
            public SettingEntry(U settings)
            {
                MachineName = Environment.MachineName;
                UserName = Environment.UserName;
                Settings = settings;
            }

            public U Settings { get; set; }
            [XmlAttribute]
            public string MachineName { get; set; }
            [XmlAttribute]
            public string UserName { get; set; }
            /// <summary>
            /// Loose match: a null machine or user name acts as a wildcard. For example, an entry
            /// with no MachineName matches every machine.
            /// </summary>
            public bool Matches()
            {
                return (MachineName == null || MachineName == Environment.MachineName) && (UserName == null || UserName == Environment.UserName);
            }

            /// <summary>
            /// Needs the machine name to be equal, but still treats a null user name as a wildcard.
            /// </summary>
            public bool MatchesExact()
            {
                return MachineName == Environment.MachineName && (UserName == null || UserName == Environment.UserName);
            }
        }

        public SettingFile()
        {
        }

        public static T GetSettings()
        {
            try
            {
                // Two passes over the list, so an exact-machine entry wins even when a wildcard
                // entry appears earlier in the file.
                List<SettingEntry<T>> list = FromFile(Common.GetAbsoluteFileName("settings.xml"));
                foreach (SettingEntry<T> entry in list)
                {
                    if (entry.MatchesExact())
                    {
                        return entry.Settings;
                    }
                }
                foreach (SettingEntry<T> entry in list)
                {
                    if (entry.Matches())
                    {
                        return entry.Settings;
                    }
                }
            }
            catch
            {
                // file not exist
            }

            // Returned when no entry matches or when reading fails for any reason; for reference
            // types this is null.
            return default(T);
        }

        public static void Save(T setting)
        {
            List<SettingEntry<T>> list;
            bool overriden = false;
            // Only a missing file is caught here; a malformed file throws out of Save.
            try
            {
                list = FromFile(Common.GetAbsoluteFileName("settings.xml"));
                foreach (SettingEntry<T> entry in list)
                {
                    // Only an exact-machine entry is overwritten, so a wildcard entry shared by
                    // several machines stays as it is and a new stamped entry is appended instead.
                    if (entry.MatchesExact())
                    {
                        entry.Settings = setting;
                        overriden = true;
                        break;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // file not exist
                list = new List<SettingEntry<T>>();
            }

            if (!overriden)
            {
                list.Add(new SettingEntry<T>(setting));
            }

            ToFile(Common.GetAbsoluteFileName("settings.xml"), list);
        }

        private static List<SettingEntry<T>> FromFile(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                return new XmlSerializer(typeof(List<SettingEntry<T>>)).Deserialize(fs) as List<SettingEntry<T>>;
            }
        }

        private static void ToFile(string fileName, List<SettingEntry<T>> entries)
        {
            // FileMode.Create truncates any existing file, so the whole list is rewritten each
            // time.
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(List<SettingEntry<T>>)).Serialize(fs, entries);
            }
        }
    }
}
