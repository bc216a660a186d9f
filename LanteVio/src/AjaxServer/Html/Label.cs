/*
 * Shows text in a span; the text constructor and the Text setter both pass the value to the
 * element's inner text.
 */
namespace LanteVio.AjaxServer.Html
{
    public class Label : Element
    {
        public Label()
        {
        }

        public Label(string text)
        {
            Text = text;
        }

        public override string GetElementName()
        {
            return "span";
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set { _Text = value; SetInnerText(_Text); }
        }
    }
}
