/*
 * Tests for the Ajax web server and its HTML components. They run a real WebServer on a loopback
 * port and post Request XML as the browser script would, then check the Response XML: element (E),
 * attribute (A) and text (T) lists, the clear flag C, alerts MA and download URLs O. Handlers are
 * wired to components before a page is served, and each test checks the effect of an event on
 * those components or on the Session. SessionManager, Request/Response serialization and Wrapper
 * are tested directly, without a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using LanteVio.AjaxServer;
using LanteVio.AjaxServer.Ajax;
using LanteVio.AjaxServer.Html;
using LanteVio.AjaxServer.Html.Components;
using Xunit;

namespace Tests
{
    public class AjaxServerTests
    {
        /// <summary>
        /// Plain data object for the ListEdit test. ToString returns Name, and the PropertyEdit
        /// test expects that text to come back after a rename.
        /// </summary>
        public class Item : IComparable
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public bool On { get; set; }
            /// <summary>
            /// Every pair compares as equal, so any ordering leaves the items as they are.
            /// </summary>
            public int CompareTo(object other) { return 0; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// A WebServer on a free loopback port whose sessions get the page built by newPage; Post
        /// sends Request XML as the browser script does and keeps the session id.
        /// </summary>
        private class Client : IDisposable, ISessionHandler
        {
            /// <summary>
            /// Called once for each new session, so each session gets its own Page built from the
            /// test's components.
            /// </summary>
            private Func<Session, Page> _NewPage;
            private WebServer _Server;
            /// <summary>
            /// SessionId starts empty so the first Post asks the server for a new session. Post
            /// then replaces it with the id from each answer.
            /// </summary>
            public string Url, SessionId = "";
            /// <summary>
            /// The last session the server created. Tests read its counters and queue alerts or
            /// downloads on it.
            /// </summary>
            public Session Session;

            public Client(Func<Session, Page> newPage)
            {
                _NewPage = newPage;
                // Binding port 0 lets the OS choose a free port. The listener is stopped straight
                // away so the WebServer can take that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                _Server = new WebServer(Url, this, 10);
                _Server.Start();
            }

            /// <summary>
            /// Keeps the session before building the page, so handlers that close over
            /// client.Session can use it during later requests.
            /// </summary>
            public Page OnNewSession(Session session)
            {
                Session = session;
                return _NewPage(session);
            }

            public HttpWebResponse Send(string url, string body)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Both timeouts are 15 seconds, so a server that never answers fails the test
                // instead of blocking it.
                request.Timeout = request.ReadWriteTimeout = 15000;
                // A null body sends a GET, as the download test does. Otherwise the body is
                // written as UTF-8 in a POST.
                if (body != null)
                {
                    request.Method = "POST";
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }
                // GetResponse throws WebException for an error status such as 404, and the
                // download test checks that.
                return (HttpWebResponse)request.GetResponse();
            }

            public XElement Post(string id, string evt, string value)
            {
                // The request XML is R with I (element id), E (event name), S (session id) and V
                // (value). Posting three empty strings while SessionId is still empty opens the
                // session.
                XElement request = new XElement("R", new XElement("I", id), new XElement("E", evt), new XElement("S", SessionId), new XElement("V", value));
                using (HttpWebResponse response = Send(Url, request.ToString()))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    XElement root = XDocument.Parse(reader.ReadToEnd()).Root;
                    // The S attribute of each answer is kept, so the next Post joins the same
                    // session.
                    SessionId = (string)root.Attribute("S");
                    return root;
                }
            }

            public void Dispose()
            {
                _Server.Stop();
            }
        }

        /// <summary>
        /// Response lists nest same-named children under one element, for example E inside E. If
        /// the outer element is missing, Elements is called on null and throws
        /// NullReferenceException.
        /// </summary>
        private static IEnumerable<XElement> Items(XElement root, string list)
        {
            return root.Element(list).Elements(list);
        }

        /// <summary>
        /// Returns the id of the first T entry with the given text, such as a navigation button
        /// labelled "Two". First throws if no entry has that text.
        /// </summary>
        private static string IdOfText(XElement root, string text)
        {
            return Items(root, "T").First(t => (string)t.Attribute("T") == text).Attribute("I").Value;
        }

        /// <summary>
        /// Finds a generated element id by its suffix. For example ".box" matches "r.box", whatever
        /// prefix the page adds.
        /// </summary>
        private static string IdEndingWith(XElement root, string end)
        {
            return Items(root, "E").Select(e => e.Attribute("I").Value).First(i => i.EndsWith(end));
        }

        private static string[] Texts(XElement root)
        {
            return Items(root, "T").Select(t => (string)t.Attribute("T")).ToArray();
        }

        /// <summary>
        /// Adds the elements in argument order, which sets their order in the first answer.
        /// </summary>
        private static Page PageOf(Session session, params Element[] elements)
        {
            Page page = new Page(session);
            foreach (Element element in elements)
                page.AddElement(element);
            return page;
        }

        /// <summary>
        /// The first answer must clear the page, give a session id and list the elements
        /// parent-first.
        /// </summary>
        [Fact]
        public void NewSession_FirstAnswerBuildsThePage()
        {
            using (Client client = new Client(s => { Table table = new Table(); table.AddRow(new Label("Name"), new TextBox()); return PageOf(s, table); }))
            {
                XElement root = client.Post("", "", "");
                Assert.Equal("true", (string)root.Attribute("C"));
                Assert.False(string.IsNullOrEmpty(client.SessionId));
                XElement[] e = Items(root, "E").ToArray();
                Assert.Equal(new[] { "div", "table", "tr", "td", "span", "td", "input" }, e.Select(x => (string)x.Attribute("N")));
                for (int i = 1; i < e.Length; i++)
                    Assert.Contains(e.Take(i), x => x.Attribute("I").Value == e[i].Attribute("P").Value);
                Assert.Equal("Name", Texts(root).Single());
            }
        }

        /// <summary>
        /// The label is changed only inside the TextChanged handler. So "got abc" coming back shows
        /// that the posted value reached the box, fired the event and was sent back as a text
        /// update.
        /// </summary>
        [Fact]
        public void TextBoxChange_ReachesHandler_AndLabelTextComesBack()
        {
            Label label = new Label("none");
            TextBox box = new TextBox() { Name = "box" };
            box.TextChanged += v => label.Text = "got " + v;
            using (Client client = new Client(s => PageOf(s, box, label)))
            {
                client.Post("", "", "");
                XElement root = client.Post("r.box", "onkeyup", "abc");
                Assert.Equal("abc", box.Text);
                // A change after the first answer sends no clear and no new elements, only the
                // changed text.
                Assert.Equal("false", (string)root.Attribute("C"));
                Assert.Empty(Items(root, "E"));
                Assert.Equal("got abc", Texts(root).Single());
                // Two posts give a call count of 2. The page answer is larger than the requests,
                // so BytesSent is more than BytesRecieved.
                Assert.Equal(2, client.Session.CallCount);
                Assert.Equal(IPAddress.Loopback, client.Session.RemoteEndPoint.Address);
                Assert.True(client.Session.BytesRecieved > 0 && client.Session.BytesSent > client.Session.BytesRecieved);
            }
        }

        /// <summary>
        /// IsPassword on a TextArea comes out as a style entry (T="s") that sets the
        /// -webkit-text-security property to disc.
        /// </summary>
        [Fact]
        public void TextArea_IsPassword_MasksTheText()
        {
            TextArea area = new TextArea() { Name = "a", IsPassword = true };
            using (Client client = new Client(s => PageOf(s, area)))
                Assert.Contains(Items(client.Post("", "", ""), "A"), a => (string)a.Attribute("I") == "r.a" && (string)a.Attribute("T") == "s"
                    && (string)a.Attribute("N") == "-webkit-text-security" && (string)a.Attribute("V") == "disc");
        }

        /// <summary>
        /// The navigation page shows the second page argument, "first", at start. Clicking the
        /// button whose text is "Two" rebuilds the page with the clear flag set.
        /// </summary>
        [Fact]
        public void NavigationButton_SendsTheOtherPage()
        {
            using (Client client = new Client(s =>
            {
                Page one = PageOf(s, new Label("first")), two = PageOf(s, new Label("second"));
                one.Name = "One";
                two.Name = "Two";
                return new NavigationPage(s, one, one, two);
            }))
            {
                XElement root = client.Post("", "", "");
                Assert.Contains("first", Texts(root));
                root = client.Post(IdOfText(root, "Two"), "onclick", "");
                Assert.Equal("true", (string)root.Attribute("C"));
                Assert.Contains("second", Texts(root));
                Assert.DoesNotContain("first", Texts(root));
            }
        }

        /// <summary>
        /// After navigating away and back, the box is built again. The value typed earlier must be
        /// sent again as its value attribute, or the rebuilt input would show empty.
        /// </summary>
        [Fact]
        public void TypedValue_IsResentAfterNavigatingBack()
        {
            TextBox box = new TextBox() { Name = "box" };
            using (Client client = new Client(s =>
            {
                Page one = PageOf(s, box), two = PageOf(s, new Label("second"));
                one.Name = "One";
                two.Name = "Two";
                return new NavigationPage(s, one, one, two);
            }))
            {
                XElement root = client.Post("", "", "");
                string id = IdEndingWith(root, ".box");
                // Typing sends no attribute back, because the browser already shows the value.
                Assert.Empty(Items(client.Post(id, "onkeyup", "Bob"), "A"));
                root = client.Post(IdOfText(root, "Two"), "onclick", "");
                // Ids come from the latest answer, because the page is rebuilt after each click.
                root = client.Post(IdOfText(root, "One"), "onclick", "");
                Assert.Contains(Items(root, "A"), a => (string)a.Attribute("I") == id && (string)a.Attribute("N") == "value" && (string)a.Attribute("V") == "Bob");
            }
        }

        /// <summary>
        /// Two alerts in one event come back joined by a newline in MA. The next answer has no MA,
        /// so alerts are cleared once sent.
        /// </summary>
        [Fact]
        public void Alert_ComesBackAsMA_Once()
        {
            Button button = new Button() { Name = "b" };
            using (Client client = new Client(s => PageOf(s, button)))
            {
                // The handler is attached after the Client is built because it uses
                // client.Session, which exists only after the first post.
                button.ButtonClick += v => { client.Session.AddAlert("one"); client.Session.AddAlert("two"); };
                client.Post("", "", "");
                Assert.Equal("one\ntwo", (string)client.Post("r.b", "onclick", "").Attribute("MA"));
                Assert.Null(client.Post("", "", "").Attribute("MA"));
            }
        }

        /// <summary>
        /// AddFileInfo makes the click answer carry a URL in O, relative to the server base. A GET
        /// on it returns the stream with the given content type and an attachment disposition.
        /// </summary>
        [Fact]
        public void DownloadUrl_StreamsTheFile()
        {
            Button button = new Button() { Name = "b" };
            using (Client client = new Client(s => PageOf(s, button)))
            {
                button.ButtonClick += v => client.Session.AddFileInfo(() => new Session.FileDownloadInfo()
                    { Stream = new MemoryStream(Encoding.UTF8.GetBytes("file body")), FileName = "a.txt", ContentType = "text/plain", Attachement = true });
                client.Post("", "", "");
                string url = (string)client.Post("r.b", "onclick", "").Attribute("O");
                using (HttpWebResponse response = client.Send(client.Url + url, null))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal("text/plain", response.ContentType);
                    Assert.Equal("attachment; filename=\"a.txt\"", response.Headers["Content-Disposition"]);
                    Assert.Equal("file body", reader.ReadToEnd());
                }
                // A URL that differs by one extra character returns 404.
                WebException missing = Assert.Throws<WebException>(() => client.Send(client.Url + url + "x", null));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }

        /// <summary>
        /// An upload value is the file name, a pipe and a base64 data URL. Here UploadComplete gets
        /// "a.bin" and the decoded bytes 1, 2, 255.
        /// </summary>
        [Fact]
        public void Upload_HandsNameAndBytesToUploadComplete()
        {
            Upload upload = new Upload() { Name = "up" };
            string name = null;
            byte[] data = null;
            upload.UploadComplete += (n, d) => { name = n; data = d; };
            using (Client client = new Client(s => PageOf(s, upload)))
            {
                client.Post("", "", "");
                client.Post("r.up", "onchange", "a.bin|data:application/octet-stream;base64," + Convert.ToBase64String(new byte[] { 1, 2, 255 }));
                Assert.Equal("a.bin", name);
                Assert.Equal(new byte[] { 1, 2, 255 }, data);
            }
        }

        /// <summary>
        /// Selecting an item fills the property editors, edits post to them, and Ok writes the
        /// values back to the object and refreshes the list text.
        /// </summary>
        [Fact]
        public void PropertyEdit_EditsAnObjectInAListEdit()
        {
            ListEdit<Item> list = new ListEdit<Item>();
            Item item = new Item() { Name = "old" };
            list.Items.Add(item);
            using (Client client = new Client(s => PageOf(s, list)))
            {
                // The ids in this first answer are used for every later post, so this test also
                // relies on ids staying the same across answers.
                XElement first = client.Post("", "", "");
                // Ok before any item is selected writes nothing and the request still succeeds.
                client.Post(IdOfText(first, "Ok"), "onclick", "");
                // Posting "0" to the select picks the first item. The answer then sets the Name
                // editor's value to "old".
                XElement root = client.Post(Items(first, "E").First(e => (string)e.Attribute("N") == "select").Attribute("I").Value, "onchange", "0");
                string nameBox = IdEndingWith(first, ".ed-Name");
                Assert.Contains(Items(root, "A"), a => (string)a.Attribute("I") == nameBox && (string)a.Attribute("V") == "old");
                client.Post(nameBox, "onchange", "new");
                // Count is edited from the text "7" and On from "true". Both are converted to int
                // 7 and bool true before Ok.
                client.Post(IdEndingWith(first, ".ed-Count"), "onchange", "7");
                client.Post(IdEndingWith(first, ".ed-On"), "onchange", "true");
                root = client.Post(IdOfText(first, "Ok"), "onclick", "");
                Assert.Equal("new", item.Name);
                Assert.Equal(7, item.Count);
                Assert.True(item.On);
                Assert.Contains("new", Texts(root));
            }
        }

        /// <summary>
        /// After one handler is removed, a click reaches only the handler still attached. The
        /// removed handler counts once and the kept one twice.
        /// </summary>
        [Fact]
        public void SvgImage_Click_CallsEverySubscriberStillAttached()
        {
            SvgImage image = new SvgImage() { Name = "svg" };
            int first = 0, second = 0;
            OnEvent firstHandler = v => first++;
            image.OnClick += firstHandler;
            image.OnClick += v => second++;
            using (Client client = new Client(s => PageOf(s, image)))
            {
                client.Post("", "", "");
                client.Post("r.svg", "onclick", "");
                image.OnClick -= firstHandler;
                client.Post("r.svg", "onclick", "");
                Assert.Equal(1, first);
                Assert.Equal(2, second);
            }
        }

        /// <summary>
        /// With a cap of 2, creating c drops a. Both a and b have a call count of 2, and a was
        /// accessed longer ago. Creating d then drops c, which has not had that count set, before
        /// the older b. So low call count goes first, then age.
        /// </summary>
        [Fact]
        public void SessionManager_CapDropsSingleAccessSessionsFirst_ThenTheOldest()
        {
            SessionManager manager = new SessionManager(2);
            Session a = manager.CreateSession(), b = manager.CreateSession();
            a.CallCount = b.CallCount = 2;
            a.LastAccess = DateTime.Now.AddHours(-2);
            b.LastAccess = DateTime.Now.AddHours(-1);
            Session c = manager.CreateSession();
            Assert.Null(manager.Find(a.ID));
            Session d = manager.CreateSession();
            Assert.Null(manager.Find(c.ID));
            Assert.NotNull(manager.Find(b.ID));
            Assert.NotNull(manager.Find(d.ID));

            // A cap of 0 sets no limit, so all three sessions stay.
            SessionManager unlimited = new SessionManager(0);
            for (int i = 0; i < 3; i++)
                unlimited.CreateSession();
            Assert.Equal(3, unlimited.ActiveSessions);
        }

        /// <summary>
        /// A session idle for 25 hours is gone when ActiveSessions is read. One idle for 23 hours
        /// stays.
        /// </summary>
        [Fact]
        public void SessionManager_ExpiresSessionsIdleOver24Hours()
        {
            SessionManager manager = new SessionManager(0);
            Session old = manager.CreateSession(), recent = manager.CreateSession();
            old.LastAccess = DateTime.Now.AddHours(-25);
            recent.LastAccess = DateTime.Now.AddHours(-23);
            Assert.Equal(1, manager.ActiveSessions);
            Assert.NotNull(manager.Find(recent.ID));
        }

        [Fact]
        public void RequestAndResponseXml_UseTheShortNames_AndRejectDtds()
        {
            // The XML entity &amp; is decoded in V. A document with a DTD makes FromXmlString
            // throw InvalidOperationException.
            Request request = Request.FromXmlString("<R><I>r.b</I><E>onclick</E><S>s1</S><V>v &amp; w</V></R>");
            Assert.Equal(new[] { "r.b", "onclick", "s1", "v & w" }, new[] { request.ID, request.EventType, request.SessionData, request.Value });
            Assert.Throws<InvalidOperationException>(() => Request.FromXmlString("<!DOCTYPE R [<!ENTITY x \"y\">]><R><I>&x;</I></R>"));

            Response response = new Response() { ClearAll = true, Alert = "hi",
                SetElement = new List<SetElement>() { new SetElement() { ID = "r.a", ElementName = "input", ParentID = "r" } },
                SetAttribute = new List<SetAttribute>() { new SetAttribute() { ID = "r.a", AttributeName = "value", Value = "1", UpdateDom = true } },
                SetText = new List<SetText>() { new SetText() { ID = "r.a", Text = "t" } } };
            // ClearAll and Alert are written as C and MA, and MT comes out as "0". O is left out
            // when it is not set.
            XElement root = XDocument.Parse(response.ToXmlString()).Root;
            Assert.Equal(new[] { "true", "hi", "0" }, new[] { "C", "MA", "MT" }.Select(n => (string)root.Attribute(n)));
            Assert.Null(root.Attribute("O"));
            Assert.Equal("r", (string)Items(root, "E").Single().Attribute("P"));
            // UpdateDom comes out as D on the attribute entry.
            Assert.Equal("true", (string)Items(root, "A").Single().Attribute("D"));
            Assert.Equal("t", (string)Items(root, "T").Single().Attribute("T"));
        }

        /// <summary>
        /// Ids follow the pattern parent.row{n}.col{n}.e{n}. The span row has a single cell with
        /// colspan 2, so the first text entries are "wide", "a", "b".
        /// </summary>
        [Fact]
        public void Table_NamesRowsAndCellsInOrder_SpanRowsIncluded()
        {
            Table table = new Table() { Name = "t" };
            table.AddSpanRow(new Label("wide"), 2);
            table.AddRow(new Label("a"), new Label("b"));
            using (Client client = new Client(s => PageOf(s, table)))
            {
                XElement root = client.Post("", "", "");
                Assert.Equal(new[] { "r", "r.t", "r.t.row0", "r.t.row0.col0", "r.t.row0.col0.e0", "r.t.row1", "r.t.row1.col0", "r.t.row1.col0.e0", "r.t.row1.col1", "r.t.row1.col1.e0" },
                    Items(root, "E").Select(e => e.Attribute("I").Value));
                XElement span = Items(root, "A").Single(a => (string)a.Attribute("N") == "colspan");
                Assert.Equal(new[] { "r.t.row0.col0", "2" }, new[] { (string)span.Attribute("I"), (string)span.Attribute("V") });
                Assert.Equal("b", Texts(root)[2]);
            }
        }

        /// <summary>
        /// Wrapper picks the editor from the property type. Types with no matching case, such as
        /// int?, fall back to a TextBox that is not editable.
        /// </summary>
        [Theory]
        [InlineData(typeof(string), typeof(TextBox), true)]
        [InlineData(typeof(int), typeof(Spinner), true)]
        [InlineData(typeof(bool), typeof(CheckBox), true)]
        [InlineData(typeof(int?), typeof(TextBox), false)]
        public void Wrapper_PicksTheEditorByPropertyType(Type type, Type editor, bool editable)
        {
            Wrapper wrapper = Wrapper.GetElement(type);
            Assert.IsType(editor, wrapper.WrappedElement);
            Assert.Equal(editable, wrapper.EditAble);
            // Clearing Disabled still leaves a non-editable wrapper disabled.
            wrapper.Disabled = false;
            Assert.Equal(!editable, wrapper.Disabled);
        }
    }
}
