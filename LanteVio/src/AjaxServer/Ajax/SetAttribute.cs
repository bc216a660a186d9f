/*
 * XML-serialized record that sets an attribute value on an element with a given ID, stored under
 * one-letter XML attribute names.
 */
using System;
using System.Xml.Serialization;

namespace LanteVio.AjaxServer.Ajax
{
	public class SetAttribute
	{
		[XmlAttribute("I")]
		public string ID { get; set; }

		[XmlAttribute("N")]
		public string AttributeName { get; set; }

		[XmlAttribute("V")]
		public string Value { get; set; }

		[XmlAttribute("D")]
		public bool UpdateDom { get; set; }

		[XmlAttribute("T")]
		public string Type { get; set; }
	}
}
