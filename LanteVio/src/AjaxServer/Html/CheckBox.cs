/*
 * An input of type checkbox whose onchange event sends this.checked back, so Checked follows what
 * the browser shows before CheckedChanged is raised.
 */
namespace LanteVio.AjaxServer.Html
{
    public class CheckBox : Input
    {
        public event OnEvent CheckedChanged;

        public CheckBox()
            : base("checkbox")
        {
            SetEvent("onchange", OnChanged, "checked");
        }

        private bool _Checked;
        public bool Checked
        {
            get { return _Checked; }
            set { _Checked = value; SetDomAttribute("checked", _Checked ? "true" : "false"); }
        }

        private void OnChanged(string value)
        {
            // Only the exact text "true" counts as checked. The field is set directly so that no
            // change is queued back to the browser that sent it.
            _Checked = value == "true";
            if (CheckedChanged != null)
                CheckedChanged(value);
        }
    }
}
