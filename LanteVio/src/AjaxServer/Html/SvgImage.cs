/*
 * Renders an SVG document as an HTML img element by embedding the markup in the src attribute as a
 * base64 data URI, and gives the page a border attribute and a click event. Setting Data rebuilds
 * src at once. The click event stays hooked to the element only while at least one subscriber
 * exists.
 */
namespace LanteVio.AjaxServer.Html
{
using System;
using System.Text;

using LanteVio.AjaxServer.Ajax;

public class SvgImage : StyleElement
{
	private string _Data;
	private int _Border;
	
	public SvgImage()
	{
	}
	
	public override string GetElementName()
	{
		return "img";
	}

	private static string GetMimeType(Guid guid)
	{
		if (guid == System.Drawing.Imaging.ImageFormat.Png.Guid)
			return "image/png";
		if (guid == System.Drawing.Imaging.ImageFormat.Bmp.Guid)
			return "image/bmp";
		if (guid == System.Drawing.Imaging.ImageFormat.Emf.Guid)
			return "image/x-emf";
		if (guid == System.Drawing.Imaging.ImageFormat.Exif.Guid)
			return "image/jpeg";
		if (guid == System.Drawing.Imaging.ImageFormat.Gif.Guid)
			return "image/gif";
		if (guid == System.Drawing.Imaging.ImageFormat.Icon.Guid)
			return "image/ico";
		if (guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
			return "image/jpeg";
		if (guid == System.Drawing.Imaging.ImageFormat.MemoryBmp.Guid)
			return "image/bmp";
		if (guid == System.Drawing.Imaging.ImageFormat.Tiff.Guid)
			return "image/tiff";
		if (guid == System.Drawing.Imaging.ImageFormat.Wmf.Guid)
			return "image/wmf";
		return "image/unknown";
	}

	public int Border
	{
		get {return _Border;}
		set {_Border = value; SetDomAttribute("border",_Border);}
	}

	private void SetImageAttribute()
	{
		// Null or empty markup sets src to an empty string instead of building a data URI with no
		// content.
		if (_Data != null && _Data.Length > 0)
		{
			string data = "data:image/svg+xml;charset=utf-8;base64,";

			// The SVG text is encoded as UTF-8 before base64, to match the charset in the prefix;
			// for example "<svg/>" becomes "PHN2Zy8+".
			data += System.Convert.ToBase64String(Encoding.UTF8.GetBytes(_Data));

			SetAttribute("src",data);
		}
		else
		{
			SetAttribute("src","");
		}
	}

	public string Data
	{
		get {return _Data;}

		set
		{
			_Data = value;
			SetImageAttribute();
		}
	}

	event OnEvent _OnClick;

	public event OnEvent OnClick
	{
		// Only the first subscriber hooks InvokeOnClick to "onclick"; later subscribers just join
		// the delegate.
		add {if (_OnClick == null) {_OnClick += value;SetEvent("onclick",InvokeOnClick);} else {_OnClick += value;} }
		// When the last subscriber leaves, the onclick hook is cleared by passing null.
		remove {_OnClick -= value; if (_OnClick == null) {SetEvent("onclick",null);}}
	}

	private void InvokeOnClick(string value)
	{
		if (_OnClick != null)
			_OnClick(value);
	}
}
}
