using System.Collections.Generic;
using LanteVio.AjaxServer.Ajax;

namespace LanteVio.AjaxServer.Html
{
    public delegate void OnEvent(string value);

    /// <summary>
    /// A node of a session's element tree. Its id is the path of names from the page ("r.row0.col1").
    /// Attributes, text and events are kept as state; once the element has been sent, each change is
    /// also queued, and Collect writes either the whole element or the queued changes into a Response.
    /// </summary>
    public abstract class Element
    {
        private Element _Parent;
        private List<Element> _Children = new List<Element>();
        private List<SetAttribute> _Attributes = new List<SetAttribute>();
        private List<SetAttribute> _Changes = new List<SetAttribute>();
        private Dictionary<string, OnEvent> _Events = new Dictionary<string, OnEvent>();
        private string _Text;
        private bool _TextChanged;
        private bool _Sent;

        protected Element()
        {
        }

        public string Name { get; set; }

        internal string ID
        {
            get { return _Parent == null ? "r" : _Parent.ID + "." + Name; }
        }

        public virtual string GetElementName()
        {
            return "div";
        }

        /// <summary>
        /// An unnamed child is named after its position ("e0", "e1"), so sibling names stay distinct.
        /// </summary>
        public void AddElement(Element element)
        {
            if (element.Name == null)
                element.Name = "e" + _Children.Count;
            element._Parent = this;
            _Children.Add(element);
        }

        protected void ClearElements()
        {
            _Children.Clear();
        }

        public void SetAttribute(string name, string value)
        {
            Set(null, name, value, false);
        }

        public void SetAttribute(string name, int value)
        {
            Set(null, name, value.ToString(), false);
        }

        /// <summary>
        /// Sets the DOM property rather than the HTML attribute; the browser turns "true" and "false"
        /// into booleans.
        /// </summary>
        public void SetDomAttribute(string name, string value)
        {
            Set(null, name, value, true);
        }

        public void SetDomAttribute(string name, int value)
        {
            Set(null, name, value.ToString(), true);
        }

        public void SetStyle(string name, string value)
        {
            Set("s", name, value, false);
        }

        /// <summary>
        /// The browser sends this.property as the value, or "" without a property; a null handler
        /// removes the event.
        /// </summary>
        public void SetEvent(string evt, OnEvent handler, string property = null)
        {
            SetEventRaw(evt, handler, property == null ? "" : "this." + property);
        }

        /// <summary>
        /// The browser sends the value of the JavaScript expression, e.g. "event.which".
        /// </summary>
        public void SetEventRaw(string evt, OnEvent handler, string jsExpression)
        {
            SetHandler("e", evt, handler, jsExpression);
        }

        /// <summary>
        /// The browser reads the chosen file and sends "name|data:...;base64,...".
        /// </summary>
        public void SetUploadEvent(string evt, OnEvent handler)
        {
            SetHandler("u", evt, handler, "");
        }

        private void SetHandler(string type, string evt, OnEvent handler, string expression)
        {
            if (handler == null)
                _Events.Remove(evt);
            else
                _Events[evt] = handler;
            Set(type, evt, handler == null ? null : expression, false);
        }

        protected void SetInnerText(string text)
        {
            _Text = text;
            _TextChanged = true;
        }

        private void Set(string type, string name, string value, bool dom, bool queue = true)
        {
            SetAttribute attribute = new SetAttribute() { AttributeName = name, Value = value, UpdateDom = dom, Type = type };
            _Attributes.RemoveAll(delegate(SetAttribute a) { return a.Type == type && a.AttributeName == name; });
            _Attributes.Add(attribute);
            if (_Sent && queue)
                _Changes.Add(attribute);
        }

        internal Element Find(string id)
        {
            if (ID == id)
                return this;
            foreach (Element child in _Children)
            {
                Element found = child.Find(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// A value sent for an event set with a property is kept as that DOM attribute, unqueued, so
        /// that a later full send carries what the browser shows.
        /// </summary>
        internal void Fire(string evt, string value)
        {
            OnEvent handler;
            if (!_Events.TryGetValue(evt ?? "", out handler))
                return;
            SetAttribute set = _Attributes.Find(delegate(SetAttribute a) { return a.Type == "e" && a.AttributeName == evt; });
            if (set != null && set.Value.StartsWith("this."))
                Set(null, set.Value.Substring(5), value ?? "", true, false);
            handler(value ?? "");
        }

        /// <summary>
        /// Marks the element and all below it to be sent whole again; the browser replaces an element
        /// it already shows.
        /// </summary>
        internal void Resend()
        {
            _Sent = false;
            _Changes.Clear();
            foreach (Element child in _Children)
                child.Resend();
        }

        internal void Collect(Response response)
        {
            string id = ID;
            if (!_Sent)
                response.SetElement.Add(new SetElement() { ID = id, ElementName = GetElementName(), ParentID = _Parent == null ? null : _Parent.ID });
            foreach (SetAttribute attribute in _Sent ? _Changes : _Attributes)
            {
                attribute.ID = id;
                response.SetAttribute.Add(attribute);
            }
            if (_Text != null && (!_Sent || _TextChanged))
                response.SetText.Add(new SetText() { ID = id, Text = _Text });
            _Changes = new List<SetAttribute>();
            _TextChanged = false;
            _Sent = true;
            foreach (Element child in _Children)
                child.Collect(response);
        }
    }
}
