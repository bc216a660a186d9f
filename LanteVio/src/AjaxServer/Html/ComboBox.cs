/*
 * Keeps a typed list of items behind a select element. ItemList reports each insert, replace,
 * remove and clear to the owner's Update, which rebuilds one option per item and marks the select
 * to be sent whole. The browser's onchange sends this.selectedIndex, and OnChanged parses it and
 * raises SelectionChanged with the matching item. _SelectedIndex is shared by the owner, the item
 * list and SelectedItem, and -1 means nothing is selected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LanteVio.AjaxServer.Html
{
    /// <summary>
    /// A select element listing ToString() of each item; every change to Items redraws the list.
    /// </summary>
    public class ComboBox<T> : Element
    {
        public delegate void SelectionChangedDelegate(T selectedItem);
        public event SelectionChangedDelegate SelectionChanged;

        #region ItemList

        private class ItemList : Collection<T>
        {
            private ComboBox<T> _Owner;

            /// <summary>
            /// Adds through the wrapped list rather than Add, so loading the initial items triggers
            /// no Update per item.
            /// </summary>
            public ItemList(ComboBox<T> owner, IEnumerable<T> items)
            {
                _Owner = owner;
                foreach (T item in items)
                    Items.Add(item);
            }

            protected override void InsertItem(int index, T item)
            {
                base.InsertItem(index, item);
                _Owner.Update();
            }

            protected override void SetItem(int index, T item)
            {
                base.SetItem(index, item);
                _Owner.Update();
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
                // The selection drops to -1 before the redraw, so Update sends selectedIndex -1.
                _Owner._SelectedIndex = -1;
                _Owner.Update();
            }

            protected override void ClearItems()
            {
                base.ClearItems();
                _Owner.Update();
            }
        }

        #endregion

        private class Option : Element
        {
            public Option(string text)
            {
                SetInnerText(text);
            }

            public override string GetElementName()
            {
                return "option";
            }
        }

        private ItemList _Items;
        /// <summary>
        /// Can end up past the end of _Items, so SelectedItem checks it against Count.
        /// </summary>
        private int _SelectedIndex = -1;

        public ComboBox()
        {
            _Items = new ItemList(this, new T[0]);
            SetEvent("onchange", OnChanged, "selectedIndex");
        }

        public override string GetElementName()
        {
            return "select";
        }

        private int _Size;
        public int Size
        {
            get { return _Size; }
            set { _Size = value; SetAttribute("size", _Size); }
        }

        public ICollection<T> Items
        {
            get { return _Items; }
            // The given items are copied into a new list, so later changes to the passed
            // collection don't reach the combo box.
            set { _Items = new ItemList(this, value); _SelectedIndex = -1; Update(); }
        }

        /// <summary>
        /// default(T) while nothing is selected.
        /// </summary>
        public T SelectedItem
        {
            get { return _SelectedIndex >= 0 && _SelectedIndex < _Items.Count ? _Items[_SelectedIndex] : default(T); }
        }

        /// <summary>
        /// Rebuilds the options from the items' texts and sends the list whole again.
        /// </summary>
        public void Update()
        {
            ClearElements();
            foreach (T item in _Items)
                AddElement(new Option(item == null ? "" : item.ToString()));
            // Set after the options are rebuilt, so the browser selects within the new list.
            // Resend then marks the select and its new options to be sent whole.
            SetDomAttribute("selectedIndex", _SelectedIndex);
            Resend();
        }

        private void OnChanged(string value)
        {
            // TryParse leaves 0 on failure, which would select the first item, so "" or "x" is
            // reset to -1. "2" selects the third item, and an index past the end gives default(T).
            if (!int.TryParse(value, out _SelectedIndex))
                _SelectedIndex = -1;
            if (SelectionChanged != null)
                SelectionChanged(SelectedItem);
        }
    }
}
