/*
 * Shows image bytes in an img element and relays clicks. Data becomes the src attribute and Border
 * the DOM border property, while onclick, sent without a value, passes through Clicked to OnClick.
 */
using System;

namespace LanteVio.AjaxServer.Html
{
    /// <summary>
    /// An img element showing Data as a base64 data URL; browsers detect the actual image format.
    /// </summary>
    public class Image : Element
    {
        public event OnEvent OnClick;

        public Image()
        {
            SetEvent("onclick", Clicked);
        }

        public override string GetElementName()
        {
            return "img";
        }

        private byte[] _Data;
        public byte[] Data
        {
            get { return _Data; }
            // Null Data sets src to "" rather than removing the attribute.
            set { _Data = value; SetAttribute("src", _Data == null ? "" : "data:image/png;base64," + Convert.ToBase64String(_Data)); }
        }

        private int _Border;
        public int Border
        {
            get { return _Border; }
            set { _Border = value; SetDomAttribute("border", _Border); }
        }

        private void Clicked(string value)
        {
            if (OnClick != null)
                OnClick(value);
        }
    }
}
