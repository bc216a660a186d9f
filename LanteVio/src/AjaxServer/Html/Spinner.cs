/*
 * A number input that keeps its value as an int and raises ValueChanged when the client sends a
 * parseable number.
 */
namespace LanteVio.AjaxServer.Html
{
    public class Spinner : Input
    {
        public delegate void OnValueChangedDelegate(int value);
        public event OnValueChangedDelegate ValueChanged;

        public Spinner()
            : base("number")
        {
            SetEvent("onchange", OnChanged, "value");
        }

        private int _Value;
        public int Value
        {
            get { return _Value; }
            set { _Value = value; SetDomAttribute("value", _Value.ToString()); }
        }

        private void OnChanged(string value)
        {
            int intValue;
            // Text that is not an int, such as an empty box or 3.5, takes the else branch. That
            // resends the last good value to the client without raising the event.
            if (int.TryParse(value, out intValue))
            {
                _Value = intValue;
                if (ValueChanged != null)
                    ValueChanged(_Value);
            }
            else
                Value = _Value;
        }
    }
}
