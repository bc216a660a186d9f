/*
 * XML-serialized record carrying an element ID, element name and parent ID under one-letter
 * attribute names.
 */
using System.Xml.Serialization;

namespace LanteVio.AjaxServer.Ajax
{
	public class SetElement
	{
		[XmlAttribute("I")]
		public string ID { get; set; }

		[XmlAttribute("N")]
		public string ElementName { get; set; }

		[XmlAttribute("P")]
		public string ParentID { get; set; }
	}
}
