/*
 * Builds a tab view: a page area taking 70 percent and a strip of tab buttons taking 30 percent,
 * stacked across the button orientation. Each added button is paired with its page. Clicking a
 * button, or calling SetActiveControl with a page, marks that pair active, puts its page alone in
 * the page area, and tells every page whether it is now shown. The first tab added starts active.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace sipwin
{
    public class CTab : Control
    {
        private delegate void SetActiveControlDelegate(Page control);

        /// <summary>
        /// Pairs keep insertion order, which is also the order of the buttons in the strip.
        /// </summary>
        private List<KeyValuePair<CButton, Page>> _Pages;
        private Control _PagePanel;
        private CList _Buttons;
        
        public CTab()
            : this(Orientation.Horizontal)
        {
        }

        public CTab(Orientation orientation)
        {
            Dock = DockStyle.Fill;
            _PagePanel = new Control();
            _PagePanel.Dock = DockStyle.Fill;
            _Pages = new List<KeyValuePair<CButton, Page>>();
            _Buttons = new CList(orientation);
            _Buttons.Dock = DockStyle.Fill;

            // The outer table runs across the strip, so horizontal buttons end up in a row below
            // the page area.
            var table = new CTable(orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal);
            table.AddControls(70, _PagePanel);
            table.AddControls(30, _Buttons);
            Controls.Add(table);
        }                

        public void AddTab(CButton button, Page page)
        {
            _Pages.Add(new KeyValuePair<CButton, Page>(button, page));
            _Buttons.AddControls(button);
            // This handler runs after CButton has already toggled IsActive; SetActiveButton then
            // overwrites every button's flag, so clicking the current tab leaves it active.
            button.OnButtonClick += delegate()
            {
                SetActiveButton(button);
            };
            // Later buttons are switched off here because CButton starts active.
            if (_Pages.Count == 1)
                SetActiveButton(button);
            else
                button.IsActive = false;
        }

        /// <summary>
        /// Matches the page by reference. Invoke blocks the calling thread until the UI thread has
        /// done the switch.
        /// </summary>
        public void SetActiveControl(Page control)
        {
            if (InvokeRequired)
                Invoke(new SetActiveControlDelegate(SetActiveControl), new object[] { control });
            else
            {
                foreach (var p in _Pages)
                {
                    // Null pages are allowed: their button can be active while the page area stays
                    // empty.
                    p.Key.IsActive = p.Value == control;
                    if (p.Key.IsActive)
                    {
                        _PagePanel.Controls.Clear();
                        if (p.Value != null)
                        {
                            p.Value.Dock = DockStyle.Fill;
                            _PagePanel.Controls.Add(p.Value);
                        }
                    }
                    if (p.Value != null)
                        p.Value.onPageActiveChanged(p.Key.IsActive);
                }
            }
        }

        /// <summary>
        /// Same steps as SetActiveControl, but keyed by button and without marshaling, since it is
        /// reached from the button's mouse handler on the UI thread.
        /// </summary>
        private void SetActiveButton(CButton button)
        {
            foreach (var p in _Pages)
            {
                p.Key.IsActive = p.Key == button;
                if (p.Key.IsActive)
                {
                    _PagePanel.Controls.Clear();
                    if (p.Value != null)
                    {
                        p.Value.Dock = DockStyle.Fill;
                        _PagePanel.Controls.Add(p.Value);
                    }                    
                }
                if (p.Value != null)
                    p.Value.onPageActiveChanged(p.Key.IsActive);
            }
        }
    }
}
