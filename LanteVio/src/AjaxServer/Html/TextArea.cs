/*
 * Wraps a browser textarea whose text, rows and columns are written to the client as DOM
 * attributes through the StyleElement base. The constructor asks the base to call OnChanged with
 * the element's value on both change and keyup. OnChanged stores that value and raises TextChanged
 * only when it differs from the stored text.
 */
namespace LanteVio.AjaxServer.Html
{
    public class TextArea : StyleElement
    {
        // Events
        public event OnEvent TextChanged;

        // Fields
        private string _Text;
        private int _Rows, _Columns;
        private bool _IsPassword;

        // Constructors
        public TextArea()
        {
            // Both events go to the same handler, so typing reports the value on every key
            // release, not only when the field loses focus.
            SetEvent("onchange", OnChanged, "value");
            SetEvent("onkeyup", OnChanged, "value");
        }

        // public Methods

        public string Text
        {
            get
            {
                return _Text;
            }
            set
            {
                _Text = value;
                SetDomAttribute("value", _Text);
            }
        }

        public override string GetElementName()
        {
            return "textarea";
        }

        public int Rows
        {
            get
            {
                return _Rows;
            }
            set
            {
                _Rows = value;
                SetDomAttribute("rows", _Rows.ToString());
            }
        }

        public int Columns
        {
            get
            {
                return _Columns;
            }
            set
            {
                _Columns = value;
                SetDomAttribute("cols", _Columns.ToString());
            }
        }

        public void AppendText(string text)
        {
            // Goes through the Text setter, so the whole text is sent again as the value
            // attribute, not just the added part.
            Text += text;
        }

        // Private Methods

        private void OnChanged(string value)
        {
            // A value that equals the stored text raises nothing, for example a change event that
            // follows a keyup that already stored it, or a value the server has just set through
            // Text.
            if (_Text != value)
            {
                _Text = value;
                if (TextChanged != null)
                    TextChanged(_Text);
            }
        }

        public bool IsPassword
        {
            get
            {
                return _IsPassword;
            }
            set
            {
                _IsPassword = value;
                // A textarea has no type attribute, so the browser masks the text by style.
                SetStyle("-webkit-text-security", _IsPassword ? "disc" : "none");
            }
        }
    }
}
