/*
 * A single-line text input that tracks its text on the server. It raises TextChanged when the
 * client sends a different value, and ReturnPressed on the Enter key.
 */
namespace LanteVio.AjaxServer.Html
{
    public class TextBox : Input
    {
        public event OnEvent TextChanged;
        public event OnEvent ReturnPressed;

        public TextBox()
            : base("text")
        {
            SetEvent("onchange", OnChanged, "value");
            // The key code comes from event.which, so Enter arrives as 13, which matches (int)'\r'
            // in OnPressed.
            SetEventRaw("onkeypress", OnPressed, "event.which");
            // Both onchange and onkeyup report the value; the equality check in OnChanged stops
            // one edit from raising TextChanged twice.
            SetEvent("onkeyup", OnChanged, "value");
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set { _Text = value; SetDomAttribute("value", _Text); }
        }

        public void AppendText(string text)
        {
            Text += text;
        }

        private void OnChanged(string value)
        {
            if (_Text != value)
            {
                _Text = value;
                if (TextChanged != null)
                    TextChanged(_Text);
            }
        }

        private void OnPressed(string value)
        {
            if (ReturnPressed != null)
            {
                if (value == ((int)'\r').ToString())
                    ReturnPressed(value);
            }
        }

        private bool _IsPassword;
        public bool IsPassword
        {
            get { return _IsPassword; }
            set { _IsPassword = value; SetAttribute("type", _IsPassword ? "password" : "text"); }
        }
    }
}
