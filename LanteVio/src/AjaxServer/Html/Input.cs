/*
 * Base for input elements; the constructor fixes the type attribute, and Disabled is sent as a DOM
 * property, as "true" or "false".
 */
namespace LanteVio.AjaxServer.Html
{
    public class Input : Element
    {
        public Input(string type)
        {
            SetAttribute("type", type);
        }

        public override string GetElementName()
        {
            return "input";
        }

        private bool _Disabled;
        public bool Disabled
        {
            get { return _Disabled; }
            set { _Disabled = value; SetDomAttribute("disabled", _Disabled ? "true" : "false"); }
        }
    }
}
