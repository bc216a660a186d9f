using LanteVio.AjaxServer.Ajax;

namespace LanteVio.AjaxServer.Html
{
    /// <summary>
    /// The root of a session's element tree (Session.CurrentPage); the server calls InitPage when the
    /// page becomes current.
    /// </summary>
    public class Page : Element
    {
        public Page(Session session)
        {
            Session = session;
        }

        public Session Session { get; private set; }

        public virtual void InitPage()
        {
        }

        public void UpdateAllElements()
        {
            Resend();
        }
    }
}
