/*
 * Holds the server's reply to a client call and turns it into XML. Lists of element, attribute and
 * text changes become child arrays. Short attributes carry a full clear, a URL to open, session
 * data, alert and confirm text, and a refresh time.
 */
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace LanteVio.AjaxServer.Ajax
{
    [XmlRoot("R")]
    public class Response
    {
        [XmlArray("E")]
        [XmlArrayItem("E")]
        public List<SetElement> SetElement { get; set; }
        [XmlArray("A")]
        [XmlArrayItem("A")]
        public List<SetAttribute> SetAttribute { get; set; }
        [XmlArray("T")]
        [XmlArrayItem("T")]
        public List<SetText> SetText { get; set; }

        [XmlAttribute("C")]
        public bool ClearAll { get; set; }
        [XmlAttribute("O")]
        public string OpenUrl { get; set; }
        [XmlAttribute("S")]
        public string SessionData { get; set; }
        [XmlAttribute("MA")]
        public string Alert { get; set; }
        [XmlAttribute("MC")]
        public string Confirm { get; set; }
        [XmlAttribute("MT")]
        public int RefreshTime { get; set; }

        public Response()
        {
        }

        public string ToXmlString()
        {
            StringWriter stringWriter = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(Response));
            // XmlSerializer leaves out null lists and null string attributes, but always writes
            // the bool C and the int MT.
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }
    }
}
