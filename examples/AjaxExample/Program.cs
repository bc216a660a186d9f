/*
 * Serves two demo pages to each browser session. Program implements ISessionHandler: OnNewSession
 * builds a greeting page of input widgets and a contacts page editing a list of Contact objects,
 * both behind a NavigationPage. All page behaviour is wired in the constructors as event delegates
 * that rewrite labels. Main parses the port from the command line, starts the WebServer on the
 * loopback address and then keeps the process alive.
 */
using System;
using System.Threading;
using LanteVio.AjaxServer;
using LanteVio.AjaxServer.Ajax;
using LanteVio.AjaxServer.Html;
using LanteVio.AjaxServer.Html.Components;

// Example host for LanteVio.AjaxServer: two pages behind a NavigationPage on http://127.0.0.1:<port>/.
// Usage: AjaxExample.exe <port>
namespace AjaxExample
{
    public class Contact : IComparable
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public bool Friend { get; set; }

        public int CompareTo(object other)
        {
            // Orders contacts by Name alone. A null Name sorts before any other, and passing
            // anything other than a Contact throws InvalidCastException.
            return string.Compare(Name, ((Contact)other).Name);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? "(new)" : Name;
        }
    }

    public class GreetingPage : Page
    {
        public GreetingPage(Session session)
            : base(session)
        {
            TextBox name = new TextBox() { Text = "" };
            Spinner times = new Spinner() { Value = 1 };
            Button greet = new Button() { Text = "Greet" };
            Label greeting = new Label("Type a name.");
            Upload upload = new Upload();
            Label uploaded = new Label("No file yet.");
            Table table = new Table();
            table.AddRow(new Label("Name"), name);
            table.AddRow(new Label("Times"), times);
            table.AddRow(greet, greeting);
            table.AddRow(upload, uploaded);
            AddElement(table);

            // Each handler only rewrites a Label's Text, so the greeting label shows the typed
            // text until the button replaces it.
            name.TextChanged += delegate(string value) { greeting.Text = "Typed: " + value; };
            greet.ButtonClick += delegate
            {
                string text = "";
                // Repeats the greeting times.Value times; a value of 0 or less leaves the label
                // empty.
                for (int i = 0; i < times.Value; i++)
                    text += "Hello, " + name.Text + "! ";
                greeting.Text = text;
            };
            // data.Length is the uploaded size in bytes, shown beside the file name.
            upload.UploadComplete += delegate(string fileName, byte[] data) { uploaded.Text = fileName + ": " + data.Length + " bytes"; };
        }
    }

    public class ContactsPage : Page
    {
        public ContactsPage(Session session)
            : base(session)
        {
            ListEdit<Contact> contacts = new ListEdit<Contact>();
            contacts.Items.Add(new Contact() { Name = "Ada", Age = 36, Friend = true });
            AddElement(contacts);
        }
    }

    public class Program : ISessionHandler
    {
        public Page OnNewSession(Session session)
        {
            Page greeting = new GreetingPage(session) { Name = "Greeting" };
            Page contacts = new ContactsPage(session) { Name = "Contacts" };
            return new NavigationPage(session, greeting, greeting, contacts);
        }

        public static void Main(string[] args)
        {
            // The port is required: with no argument, args[0] throws, and a non-number makes
            // int.Parse throw.
            int port = int.Parse(args[0]);
            WebServer server = new WebServer("http://127.0.0.1:" + port + "/", new Program(), 100);
            server.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + port + "/ (Ctrl+C stops)");
            // Main never returns; the process runs until it is stopped from outside.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
