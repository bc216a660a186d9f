using System.Xml.Serialization;

namespace LanteVio.AjaxServer.Ajax
{
	/// <summary>
	/// Single-letter XML attribute names keep each serialized command short and define the wire
	/// format.
	/// </summary>
	public class SetText
	{
		[XmlAttribute("I")]
		public string ID { get; set; }

		[XmlAttribute("T")]
		public string Text { get; set; }
	}
}
