/*
 * A page that shows one button per page, followed by the current page. Clicking a button replaces
 * the session's current page with a new NavigationPage showing that page, so every navigation
 * rebuilds the whole page.
 */
using LanteVio.AjaxServer.Ajax;

namespace LanteVio.AjaxServer.Html.Components
{
    public class NavigationPage : Page
    {
        private Page[] _Pages;
        private Page _Current;

        public NavigationPage(Session session, Page current, params Page[] pages)
            : base(session)
        {
            _Current = current;
            _Pages = pages;
        }

        public override void InitPage()
        {
            AddPages(_Pages);
            _Current.InitPage();
            _Current.UpdateAllElements();
            AddElement(_Current);
        }

        public void AddPages(params Page[] pages)
        {
            foreach (Page page in pages)
            {
                // Copied inside each iteration so that each click handler captures its own page.
                Page current = page;
                Button b = new Button() { Text = page.Name };
                b.ButtonClick += delegate(string value)
                {
                    Session.CurrentPage = new NavigationPage(Session, current, pages);
                };
                AddElement(b);
            }
        }
    }
}
