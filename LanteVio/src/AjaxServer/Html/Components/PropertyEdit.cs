/*
 * Builds a two-column form by reflecting over the public instance properties of T: one label and
 * one input per property. Setting Data or calling Update fills the inputs from the object, or with
 * defaults when it is null. Ok writes the editable inputs back into the object and raises
 * DataChanged. Cancel reloads the inputs from the object.
 */
using System.Collections.Generic;
using System.Reflection;
using LanteVio.AjaxServer.Html;

namespace LanteVio.AjaxServer.Html.Components
{
    public class PropertyEdit<T> : Table
    {
        public delegate void OnDataChanged();

        /// <summary>
        /// Keyed by property, so that Update and GetFromElements read and write the same field each
        /// input was built for.
        /// </summary>
        private Dictionary<PropertyInfo, Wrapper> _Elements = new Dictionary<PropertyInfo, Wrapper>();
        private Button _Ok;
        private Button _Cancel;
        private bool _ReadOnly;

        public PropertyEdit() : this(false) { }

        public PropertyEdit(bool readOnly)
        {
            // Turns true once any field can be edited, and only then are Ok and Cancel added.
            bool anyEditable = false;
            _ReadOnly = readOnly;
            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Public))
            {
                // A property marked hidden gets no row and is never read or written.
                if (HideAttribute.GetHide(property))
                    continue;

                string name = NameAttribute.GetName(property);
                Wrapper element = Wrapper.GetElement(property.PropertyType);
                // An input is disabled when the whole editor is read-only, when the property has
                // no setter, or when it carries the read-only attribute.
                element.Disabled = readOnly || !property.CanWrite || ReadOnlyAttribute.GetReadOnly(property);
                element.WrappedElement.Name = "ed-" + name;
                _Elements.Add(property, element);

                Label l = new Label() { Name = "lb-" + name, Text = name };
                AddRow(l, element.WrappedElement);

                if (element.EditAble && !element.Disabled)
                    anyEditable = true;                
            }

            if (!readOnly)
            {
                if (anyEditable)
                {
                    _Ok = new Button() { Name = "ok", Text = "Ok" };
                    _Cancel = new Button() { Name = "cancel", Text = "Cancel" };
                    _Ok.ButtonClick += delegate
                    {
                        // With no object loaded there is nothing to write into, so Ok does
                        // nothing.
                        if (_Data == null)
                            return;
                        GetFromElements();
                        if (DataChanged != null)
                            DataChanged();
                    };
                    _Cancel.ButtonClick += delegate
                    {
                        Update();
                    };
                    AddRow(_Ok, _Cancel);
                }
            }

            Update();
        }

        public event OnDataChanged DataChanged;

        private T _Data;
        public T Data
        {
            get { return _Data; }
            set { _Data = value; Update(); }
        }

        public void Update()
        {
            foreach (KeyValuePair<PropertyInfo, Wrapper> element in _Elements)
            {
                if (_Data == null)
                    element.Value.SetDefault();
                else
                    element.Value.Data = element.Key.GetValue(_Data, null);
            }
        }

        private void GetFromElements()
        {
            foreach (KeyValuePair<PropertyInfo, Wrapper> element in _Elements)
            {
                // Repeats the constructor's per-property checks but not the editor-wide read-only
                // flag, because Ok exists only when that flag is false.
                if (element.Value.EditAble && element.Key.CanWrite && !ReadOnlyAttribute.GetReadOnly(element.Key))
                    element.Key.SetValue(_Data, element.Value.Data, null);
            }
        }
    }
}
