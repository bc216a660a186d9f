/*
 * Adapts a property type to an input control behind one interface: Data as object, an editable
 * flag, the underlying input, disabling, and a reset to default. GetElement picks a text box for
 * string, a spinner for int and a check box for bool. Every other type gets a disabled, read-only
 * text box. Each editable wrapper turns its control's change event into OnChange.
 */
using System;

namespace LanteVio.AjaxServer.Html.Components
{
    public abstract class Wrapper
    {
        public delegate void OnChangeDelegate();
        public event OnChangeDelegate OnChange;

        protected void InvokeChange()
        {
            if (OnChange != null)
                OnChange();
        }

        /// <summary>
        /// Matches exact types only, so a type such as int? or long falls through to WrapAny.
        /// </summary>
        public static Wrapper GetElement(Type type)
        {
            if (type == typeof(string))
                return new WrapTextBox();
            if (type == typeof(int))
                return new WrapSpinner();
            if (type == typeof(bool))
                return new WrapCheckBox();
            return new WrapAny();
        }

        public abstract object Data { get; set; }
        public abstract bool EditAble { get; }
        public abstract Input WrappedElement { get; }
        public abstract void SetDefault();

        /// <summary>
        /// Every wrapper here overrides this; the base version forwards to the wrapped input.
        /// </summary>
        public virtual bool Disabled
        {
            get { return WrappedElement.Disabled; }
            set { WrappedElement.Disabled = value; }
        }

        #region Wrappers

        private class WrapTextBox : Wrapper
        {
            private TextBox _Wrapped;
            public WrapTextBox()
            {
                _Wrapped = new TextBox();
                _Wrapped.TextChanged += delegate { InvokeChange(); };
            }

            public override object Data
            {
                get { return _Wrapped.Text; }
                // The cast needs a string or null; a value of any other type throws
                // InvalidCastException.
                set { _Wrapped.Text = (string)value; }
            }

            public override bool EditAble
            {
                get { return true; }
            }

            public override Input WrappedElement
            {
                get { return _Wrapped; }
            }

            public override bool Disabled
            {
                get { return _Wrapped.Disabled; }
                set { _Wrapped.Disabled = value; }
            }

            public override void SetDefault()
            {
                _Wrapped.Text = "";
            }
        }

        private class WrapSpinner : Wrapper
        {
            private Spinner _Wrapped;
            public WrapSpinner()
            {
                _Wrapped = new Spinner();
                _Wrapped.ValueChanged += delegate { InvokeChange(); };
            }

            public override object Data
            {
                get { return _Wrapped.Value; }
                // Unboxing needs a boxed int; null or another numeric type throws.
                set { _Wrapped.Value = (int)value; }
            }

            public override bool EditAble
            {
                get { return true; }
            }

            public override Input WrappedElement
            {
                get { return _Wrapped; }
            }

            public override bool Disabled
            {
                get { return _Wrapped.Disabled; }
                set { _Wrapped.Disabled = value; }
            }

            public override void SetDefault()
            {
                // Zero is what the spinner shows when no object is loaded.
                _Wrapped.Value = 0;
            }
        }

        private class WrapCheckBox : Wrapper
        {
            private CheckBox _Wrapped;
            public WrapCheckBox()
            {
                _Wrapped = new CheckBox();
                _Wrapped.CheckedChanged += delegate { InvokeChange(); };
            }

            public override object Data
            {
                get { return _Wrapped.Checked; }
                set { _Wrapped.Checked = (bool)value; }
            }

            public override bool EditAble
            {
                get { return true; }
            }

            public override Input WrappedElement
            {
                get { return _Wrapped; }
            }

            public override bool Disabled
            {
                get { return _Wrapped.Disabled; }
                set { _Wrapped.Disabled = value; }
            }

            public override void SetDefault()
            {
                _Wrapped.Checked = false;
            }
        }

        /// <summary>
        /// A display-only fallback that shows the value's text and never gives a value back. That
        /// is why EditAble is false and GetFromElements skips it.
        /// </summary>
        private class WrapAny : Wrapper
        {
            private TextBox _Wrapped;
            public WrapAny()
            {
                _Wrapped = new TextBox();
                // Disabled from the start, because its Disabled setter ignores any later change.
                _Wrapped.Disabled = true;
            }

            public override object Data
            {
                // Gives nothing back; only the display text is kept.
                get { return null; }
                // A null value is shown as the literal text (null) rather than as an empty box.
                set { _Wrapped.Text = (value != null ? value.ToString() : "(null)"); }
            }

            public override bool EditAble
            {
                get { return false; }
            }

            public override Input WrappedElement
            {
                get { return _Wrapped; }
            }

            public override bool Disabled
            {
                // Always reports disabled and ignores writes, so PropertyEdit never counts it as
                // editable and cannot enable it.
                get { return true; }
                set { }
            }

            public override void SetDefault()
            {
                _Wrapped.Text = "";
            }
        }

        #endregion
    }
}
