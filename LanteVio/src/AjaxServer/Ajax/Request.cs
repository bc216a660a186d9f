/*
 * Parses the client's XML request, a root R with short child elements, into a Request object.
 */
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace LanteVio.AjaxServer.Ajax
{
    [XmlRoot("R")]
    public class Request
    {
        [XmlElement("I")]
        public string ID { get; set; }
        [XmlElement("E")]
        public string EventType { get; set; }
        [XmlElement("S")]
        public string SessionData { get; set; }
        [XmlElement("V")]
        public string Value { get; set; }

        public Request()
        {
        }

        public static Request FromXmlString(string xmlString)
        {
            StringReader stringReader = new StringReader(xmlString);
            // DTDs are prohibited and no resolver is set, so DOCTYPE declarations are rejected and
            // no external entities are fetched.
            XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XmlSerializer deserializer = new XmlSerializer(typeof(Request));
            // Any child element that is absent from the XML leaves its property null.
            return (Request)deserializer.Deserialize(XmlReader.Create(stringReader, settings));
        }
    }
}
