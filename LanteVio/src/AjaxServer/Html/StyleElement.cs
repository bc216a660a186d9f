/*
 * Base for elements that can be placed at a fixed pixel position and size, and shown or hidden.
 * Changing any one of top, left, width or height rewrites the whole style attribute. SetStyle sets
 * all four and then rewrites it once.
 */
namespace LanteVio.AjaxServer.Html
{
    public abstract class StyleElement : Element
    {
        protected StyleElement()
        {
        }

        private int _Top;
        public int Top
        {
            get { return _Top; }
            set { _Top = value; UpdateStyle(); }
        }

        private int _Left;
        public int Left
        {
            get { return _Left; }
            set { _Left = value; UpdateStyle(); }
        }

        private int _Width;
        public int Width
        {
            get { return _Width; }
            set { _Width = value; UpdateStyle(); }
        }

        private int _Height;
        public int Height
        {
            get { return _Height; }
            set { _Height = value; UpdateStyle(); }
        }

        private bool _Visible;
        public bool Visible
        {
            get { return _Visible; }
            // An empty display value lets the element fall back to its normal display.
            set { _Visible = value; SetStyle("display", value ? "" : "none"); }
        }

        private void UpdateStyle()
        {
            // For example, Top 10, Left 20, Width 100 and Height 30 give position:absolute;
            // top:10px; left:20px; width:100px; height:30px.
            SetAttribute("style", "position:absolute; top:" + _Top + "px; left:" + _Left + "px; width:" + _Width + "px; height:" + _Height + "px");
        }

        public void SetStyle(int top, int left, int width, int height)
        {
            _Top = top;
            _Left = left;
            _Width = width;
            _Height = height;
            UpdateStyle();
        }
    }
}
