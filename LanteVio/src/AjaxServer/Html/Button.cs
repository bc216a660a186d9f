/*
 * Renders a button element; the Text setter feeds its inner text, and a browser click arrives
 * through the onclick event at OnClick, which forwards it to ButtonClick subscribers.
 */
namespace LanteVio.AjaxServer.Html
{
    public class Button : Element
    {
        public event OnEvent ButtonClick;

        public Button()
        {
            SetEvent("onclick", OnClick);
        }

        public override string GetElementName()
        {
            return "button";
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set { _Text = value; SetInnerText(_Text); }
        }

        private void OnClick(string value)
        {
            // With no subscribers the click is dropped.
            if (ButtonClick != null)
                ButtonClick(value);
        }
    }
}
