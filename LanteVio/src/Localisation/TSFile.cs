/*
 * Holds translation data as an XML document with a "TS" root. The root has version and language
 * attributes and contains contexts, and each context holds messages that pair a source string with
 * its translation. XmlSerializer maps the public properties to XML in ToFile and FromFile. The two
 * string indexers are marked XmlIgnore and give name-based lookup that creates entries on read and
 * replaces them on write.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;

namespace LanteVio.Localisation
{
    [XmlRoot("TS", Namespace = "")]
    public class TSFile
    {        
        private string _Version;
        private string _Language;
        private List<Context> _Contexts;
        /// <summary>
        /// These defaults are what a new or missing file gets and what Save writes until a loaded
        /// file replaces them.
        /// </summary>
        public TSFile()
        {
            _Contexts = new List<Context>();
            _Version = "2.0";
            _Language = "de_de";
        }
        [XmlIgnore]
        public Context this[string contextName]
        {
            get
            {
                // When several contexts share a name, only the first match is found.
                Context context = _Contexts.Find(delegate(Context current)
                {
                    return current.Name == contextName;
                });
                // A missing context is created and kept, so reading never returns null.
                if (context == null)
                {
                    context = (new Context { Name = contextName });
                    _Contexts.Add(context);
                }
                return context;
            }
            set
            {
                // Assigning replaces the first context with this name. The new context is renamed
                // to the key and appended, and assigning null only removes.
                Context context = _Contexts.Find(delegate(Context current)
                {
                    return current.Name == contextName;
                });
                if (context != null)
                    _Contexts.Remove(context);
                if (value != null)
                {
                    value.Name = contextName;
                    _Contexts.Add(value);
                }
            }
        }
        [XmlAttribute("version")]
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
        [XmlAttribute("language")]
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }

        [XmlElement(ElementName="context")]
        public List<Context> Contexts
        {
            get { return _Contexts; }
            set { _Contexts = value; }
        }
        /// <summary>
        /// FileMode.Create overwrites any existing file at this path.
        /// </summary>
        public void ToFile(string fileName)
        {
            using (Stream stream = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(TSFile)).Serialize(stream, this);
            }
        }
        public static TSFile FromFile(string fileName)
        {
            // A missing file yields a fresh default file instead of an exception, so Language.Load
            // accepts paths that do not exist yet.
            if (!File.Exists(fileName))
                return new TSFile();
            TSFile file;
            using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                file = (TSFile)new XmlSerializer(typeof(TSFile)).Deserialize(stream);                
            }
            return file;
        }
        /// <summary>
        /// One source string and its translation, serialised as child elements.
        /// </summary>
        public class Message
        {
            private string _Source;
            private string _Translation;
            public Message()
            {
            }

            [XmlElement("source")]
            public string Source
            {
                get { return _Source; }
                set { _Source = value; }
            }
            [XmlElement("translation")]
            public string Translation
            {
                get { return _Translation; }
                set { _Translation = value; }
            }
        }
        /// <summary>
        /// A named group of messages with a lookup by source text.
        /// </summary>
        public class Context
        {
            private string _Name;
            private List<Message> _Messages;
            public Context()
            {
                _Messages = new List<Message>();
            }
            [XmlIgnore]
            public string this[string messageSource]
            {
                get
                {
                    // Matches the source string exactly and takes the first match if there are
                    // duplicates.
                    Message message = _Messages.Find(delegate(Message current)
                        {
                            return current.Source == messageSource;
                        });
                    // For an unknown source, an entry with an empty translation is stored. The
                    // local Message returned below is not the stored one, so its null Translation
                    // is the result.
                    if (message == null)
                    {
                        message = new Message();
                        _Messages.Add(new Message { Source = messageSource, Translation = "" });
                    }
                    return message.Translation;
                }
                set
                {
                    // Assigning removes the first message with this source and appends a new one.
                    // Assigning null only removes it.
                    Message message = _Messages.Find(delegate(Message current)
                    {
                        return current.Source == messageSource;
                    });
                    if (message != null)
                        _Messages.Remove(message);
                    if (value != null)
                        _Messages.Add(new Message { Source = messageSource, Translation = value });
                }
            }
            [XmlElement("name")]
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }

            [XmlElement("message")]
            public List<Message> Messages
            {
                get { return _Messages; }
                set { _Messages = value; }
            }
        }
    }
}
