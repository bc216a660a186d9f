/*
 * Combines a list box of items with a property editor for the selected item, plus Add and Delete
 * buttons. The list and buttons sit in an inner table beside the editor in one row. Selecting an
 * item loads it into the editor, and Ok in the editor refreshes the list. Add and Delete change
 * the item collection and then raise ItemAdded or ItemDeleted.
 */
using System;
using System.Collections.Generic;
using LanteVio.AjaxServer.Html;

namespace LanteVio.AjaxServer.Html.Components
{
    public class ListEdit<T> : Table where T : IComparable, new()
    {
        public delegate void ItemDelegate(T item);
        public event ItemDelegate ItemAdded;
        public event ItemDelegate ItemDeleted;

        private PropertyEdit<T> _PropertyEdit;
        private ComboBox<T> _List;
        private Button _Add;
        private Button _Delete;
        private Table _Table;

        public ListEdit()
        {
            _List = new ComboBox<T>() { Size = 10 };
            _PropertyEdit = new PropertyEdit<T>();
            _Add = new Button() { Text = "Add" };
            _Delete = new Button() { Text = "Delete" };
            _Table = new Table();

            _List.SelectionChanged += delegate(T selectedItem) { _PropertyEdit.Data = selectedItem; };
            _Add.ButtonClick += delegate(string value)
            {
                // The new() constraint on T is what lets Add create a default-constructed item.
                T newItem = new T();
                _List.Items.Add(newItem);
                if (ItemAdded != null)
                    ItemAdded(newItem);
            };
            _Delete.ButtonClick += delegate(string value)
            {
                T selected = _List.SelectedItem;
                _List.Items.Remove(selected);
                if (ItemDeleted != null)
                    ItemDeleted(selected);
            };
            // Ok writes the edited fields into the selected item itself, so the list is redrawn to
            // reflect the change.
            _PropertyEdit.DataChanged += delegate { _List.Update(); };

            _Table.AddSpanRow(_List, 2);
            _Table.AddRow(_Add, _Delete);

            AddRow(_Table, _PropertyEdit);
        }

        public Element PropertyEdit
        {
            get { return _PropertyEdit; }
        }

        /// <summary>
        /// Returns the inner table holding the list and both buttons, not the bare combo box.
        /// </summary>
        public Element List
        {
            get { return _Table; }
        }

        public T SelectedItem
        {
            get { return _List.SelectedItem; }
        }

        public ICollection<T> Items
        {
            get { return _List.Items; }
            set { _List.Items = value; }
        }

        public void Update()
        {
            _List.Update();
            _PropertyEdit.Update();
        }
    }
}
