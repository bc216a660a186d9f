/*
 * Runs the sipwin client end to end against an in-process gateway and checks registration, login
 * errors, door calls, door buttons, cameras and the call list, plus a few parsing and list rules
 * without the GUI. Client builds the GUI, media and SIP service on its own STA thread with a
 * message loop, and test code reaches those objects through Ui, which marshals each call onto that
 * thread with Invoke. Outcomes are checked by polling. Until repeats a condition every 50 ms, Box
 * scans texts gathered from message boxes, and tests record Gateway.LineCount before an action and
 * pass it to WaitFor and LinesFrom. Each Client must be disposed so that UDP 9078 and the gateway
 * are released before the next test in the serial collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using sipwin;
using Xunit;

namespace Tests
{
    // sipwin binds UDP 9078 and RTP ports fixed in code; these tests run alone, one after another.
    [CollectionDefinition("SipwinPorts", DisableParallelization = true)]
    public class SipwinPortsCollection { }

    /// <summary>
    /// sipwin joined as MainClass.Run joins it (Gui, Media, SipService on UDP 9078, door buttons), on its own
    /// UI thread, against the stand-in gateway (stubs/Gateway, run in-process on free loopback ports).
    /// Message boxes are answered by a timer on the UI thread and their texts kept in Boxes.
    /// </summary>
    sealed class Client : IDisposable
    {
        public Stubs.Gateway Gateway;
        public Gui Gui;
        public SipService Sip;
        /// <summary>
        /// Written by the UI-thread timer and read by the test thread, so both sides lock it.
        /// </summary>
        public List<string> Boxes = new List<string>();
        /// <summary>
        /// Bound to the fixed port 9078 on the UI thread and closed only in Dispose, after that
        /// thread has ended.
        /// </summary>
        UdpClient _Udp;
        Thread _Ui;

        public Client()
        {
            // The credentials are the ones Connect applies through MakeSettings. The array lists
            // the cameras that CamerasListedViewedSwitchedAndBusy expects to see as Kamera 1 and
            // Kamera 3.
            Gateway = new Stubs.Gateway("tuer", "geheim", 0, 0, new[] { 1, 3 });
            // The constructor blocks on ready. It is set either on Load or in the catch, so a
            // failed start ends the wait at once instead of after 30 s.
            ManualResetEvent ready = new ManualResetEvent(false);
            Exception failure = null;
            _Ui = new Thread(() =>
            {
              try
              {
                // Every control, the socket and SipService are created on this thread, so they
                // belong to the message loop that Application.Run starts below.
                Gui = new Gui();
                _Udp = new UdpClient(9078);
                Settings settings = MakeSettings("tuer", "geheim");
                Media media = new Media(Gui.Door.VideoControl, settings);
                Sip = new SipService(media, Gui, _Udp);
                // Door, Light and Special go straight to SipService. DoorButtonsTriggerOrSendDtmf
                // checks that they become TRIGGER requests when idle and DTMF digits during a
                // call.
                Gui.Door.Special.OnButtonClick += Sip.SendSKey;
                Gui.Door.Light.OnButtonClick += Sip.SendLight;
                Gui.Door.Door.OnButtonClick += Sip.OpenDoor;
                Gui.Settings.Settings = settings;
                Gui.Tab.SetActiveControl(Gui.Settings);
                // A Windows Forms timer ticks on the UI thread, so AnswerBoxes may touch forms
                // directly. Every 100 ms it answers whatever boxes are open.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => AnswerBoxes();
                timer.Start();
                // From Load on, the main form has a handle, so Ui's Invoke calls can be made once
                // the constructor returns.
                Gui.MainForm.Load += (s, e) => ready.Set();
                Application.Run(Gui.MainForm);
              }
              catch (Exception ex) { failure = ex; ready.Set(); }
            });
            // Windows Forms controls and Application.Run need a single-threaded apartment.
            _Ui.SetApartmentState(ApartmentState.STA);
            _Ui.Start();
            Assert.True(ready.WaitOne(30000), "sipwin window did not come up");
            Assert.Null(failure);
        }

        public Settings MakeSettings(string user, string password)
        {
            // Points sipwin at the loopback gateway using the ports it actually took. Only user
            // and password vary between callers.
            return new Settings { HostName = "127.0.0.1", SipPort = Gateway.SipPort, HttpPort = Gateway.HttpPort, UserName = user, Password = password, SelectedSound = "Klingelton1" };
        }

        /// <summary>Übernehmen as MainClass wires it (without writing the file), then waits for registration.</summary>
        public void Connect()
        {
            // UpdateSettings runs on the UI thread like any button handler. The wait then requires
            // both the status text and the gateway's own view to show registration, and on a
            // timeout it reports the last status.
            Ui(() => Sip.UpdateSettings(MakeSettings("tuer", "geheim")));
            Assert.True(Until(() => Status == "Verbunden mit Gateway" && Gateway.IsRegistered), "not registered: " + Status);
        }

        /// <summary>
        /// Treats every open form other than the main form as a message box. Its text is built from
        /// all private instance string fields, joined with "|", so Box matches a fragment rather
        /// than an exact text. A box still open on a later tick is recorded again; Box only asks
        /// whether any entry matches, so the duplicates do no harm.
        /// </summary>
        void AnswerBoxes()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != Gui.MainForm).ToList())
            {
                string text = string.Join("|", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)).Where(v => v != null));
                lock (Boxes) Boxes.Add(text);
                // The first button is OK or Yes.
                Button yes = form.Controls.OfType<Button>().FirstOrDefault();
                // Posted with BeginInvoke, so the click or close runs after this tick has
                // returned. A form without a button is closed instead.
                form.BeginInvoke(new Action(() => { if (yes != null) yes.PerformClick(); else form.Close(); }));
            }
        }

        /// <summary>
        /// True as soon as any recorded box text contains the fragment, or false after the default
        /// 15 s.
        /// </summary>
        public bool Box(string text) { return Until(() => { lock (Boxes) return Boxes.Any(b => b.Contains(text)); }); }

        /// <summary>
        /// Invoke blocks the calling test thread until the delegate has run on the UI thread.
        /// </summary>
        public void Ui(Action action) { Gui.MainForm.Invoke(action); }

        /// <summary>
        /// Invoke returns object, so the result is cast back to T. A delegate returning a value
        /// type comes back boxed and is unboxed here.
        /// </summary>
        public T Ui<T>(Func<T> func) { return (T)Gui.MainForm.Invoke(func); }

        public string Status { get { return Ui(() => Gui.Status.Text); } }

        /// <summary>
        /// A page counts as active while it is attached to a parent control.
        /// </summary>
        public bool IsActive(Page page) { return Ui(() => page.Parent != null); }

        /// <summary>A mouse press and release on a CButton, as its picture box reports them.</summary>
        public void Click(CButton button)
        {
            MethodInfo action = typeof(CButton).GetMethod("OnMouseAction", BindingFlags.NonPublic | BindingFlags.Instance);
            Ui(() => { action.Invoke(button, new object[] { false, true }); action.Invoke(button, new object[] { false, false }); });
        }

        /// <summary>
        /// The condition runs on the calling thread, so conditions that read controls wrap that
        /// read in Ui. An already-true condition returns at once. Otherwise it is re-checked every
        /// 50 ms against a wall-clock deadline, so the default 15000 ms gives roughly 300 checks
        /// before false.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Order matters. SipService is disposed and the loop told to exit on the UI thread, the
        /// thread is joined for up to 10 s, and only then is the UDP socket closed so port 9078 is
        /// free for the next Client.
        /// </summary>
        public void Dispose()
        {
            // As MainClass does it: the services are disposed on the UI thread.
            Ui(() => { Sip.Dispose(); Application.ExitThread(); });
            _Ui.Join(10000);
            _Udp.Close();
            Gateway.Dispose();
        }
    }

    /// <summary>
    /// The shared collection keeps these tests from running in parallel, since each one binds the
    /// same fixed ports.
    /// </summary>
    [Collection("SipwinPorts")]
    public class GatewayJobTests
    {
        [Fact]
        public void RegistrationEndsConnected()
        {
            using (Client client = new Client())
            {
                client.Connect();
                // The answer comes back at once here; a later "Verbinde" must not overwrite it.
                Thread.Sleep(500);
                Assert.Equal("Verbunden mit Gateway", client.Status);
            }
        }

        [Theory]
        [InlineData("tuer", "falsch")]
        [InlineData("admin", "geheim")]
        public void BadLoginShowsInvalidUserData(string user, string password)
        {
            using (Client client = new Client())
            {
                client.Ui(() => client.Sip.UpdateSettings(client.MakeSettings(user, password)));
                Assert.True(client.Box("Üngültige Benutzerdaten"));
                Assert.False(client.Gateway.IsRegistered);
            }
        }

        [Fact]
        public void DoorCallRingsAcceptsAndEnds()
        {
            using (Client client = new Client())
            {
                client.Connect();
                CButton speak = client.Gui.Door.SpeakButton;
                int from = client.Gateway.LineCount;
                Assert.Equal("door call sent", client.Gateway.Execute("call"));
                Assert.True(client.Gateway.WaitFor("180 Ringing", 10000, from));
                // The door page must be shown and the speak button enabled before it can take the
                // call.
                Assert.True(Client.Until(() => client.IsActive(client.Gui.Door) && !client.Ui(() => speak.IsDisabled)));
                // The ringtone rings until the call is accepted.
                object media = typeof(SipService).GetField("_Media", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client.Sip);
                FieldInfo ringtone = typeof(Media).GetField("_RingtonePlayer", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(Client.Until(() => ringtone.GetValue(media) != null));
                client.Click(speak);
                // 7078 is the audio port that the accepted call announces.
                Assert.True(client.Gateway.WaitFor("door call accepted, client audio port 7078", 10000, from));
                Assert.True(Client.Until(() => client.Ui(() => ringtone.GetValue(media) == null)));
                // A second click on the same speak button ends the accepted call.
                client.Click(speak);
                Assert.True(client.Gateway.WaitFor("door call ended by the client", 10000, from));
                Assert.True(Client.Until(() => client.Ui(() => speak.IsDisabled)));

                // A CANCEL from the gateway: 200 to it, then 487 for the INVITE (not for the CANCEL).
                from = client.Gateway.LineCount;
                client.Gateway.Execute("call");
                Assert.True(client.Gateway.WaitFor("180 Ringing", 10000, from));
                client.Gateway.Execute("cancel");
                Assert.True(client.Gateway.WaitFor("door call ended: 487 Request Terminated to", 10000, from));
                Assert.True(Client.Until(() => client.Ui(() => speak.IsDisabled)));

                // A BYE from the gateway during the call.
                from = client.Gateway.LineCount;
                client.Gateway.Execute("call");
                Assert.True(Client.Until(() => !client.Ui(() => speak.IsDisabled)));
                client.Click(speak);
                Assert.True(client.Gateway.WaitFor("door call accepted", 10000, from));
                client.Gateway.Execute("bye");
                // After the gateway's BYE the button must be both disabled and no longer active.
                Assert.True(Client.Until(() => client.Ui(() => speak.IsDisabled && !speak.IsActive)));
            }
        }

        [Fact]
        public void DoorButtonsTriggerOrSendDtmf()
        {
            using (Client client = new Client())
            {
                client.Connect();
                DoorPage door = client.Gui.Door;
                foreach (CButton button in new[] { door.Door, door.Light, door.Special })
                    client.Click(button);
                foreach (string what in new[] { "TRIGGER open", "TRIGGER light", "TRIGGER s" })
                    Assert.True(client.Gateway.WaitFor(what, 10000), what);

                int from = client.Gateway.LineCount;
                client.Gateway.Execute("call");
                Assert.True(Client.Until(() => !client.Ui(() => door.SpeakButton.IsDisabled)));
                client.Click(door.SpeakButton);
                Assert.True(client.Gateway.WaitFor("door call accepted", 10000, from));
                foreach (CButton button in new[] { door.Door, door.Light, door.Special })
                    client.Click(button);
                // Waits for the last digit, then joins every DTMF digit logged since from. Door,
                // Light and Special in that order must give #9, #5 and #4.
                Assert.True(client.Gateway.WaitFor("DTMF 4", 10000, from));
                string[] dtmf = Lines(client, from).Where(l => l.StartsWith("DTMF ")).Select(l => l.Substring(5)).ToArray();
                Assert.Equal("#9#5#4", string.Concat(dtmf));
                Assert.DoesNotContain(Lines(client, from), l => l.StartsWith("TRIGGER"));
            }
        }

        [Fact]
        public void CamerasListedViewedSwitchedAndBusy()
        {
            using (Client client = new Client())
            {
                client.Connect();
                Button[] buttons = client.Ui(() => Buttons(client.Gui.Camera).ToArray());
                Assert.Equal(new[] { "Kamera 1", "Kamera 3" }, client.Ui(() => buttons.Select(b => b.Text).ToArray()));

                int from = client.Gateway.LineCount;
                client.Ui(() => buttons[1].PerformClick());
                Assert.True(client.Gateway.WaitFor("camera view 3", 10000, from));
                Assert.True(Client.Until(() => client.IsActive(client.Gui.Door) && client.Ui(() => client.Gui.Door.SpeakButton.IsActive)));
                // During the view a camera choice goes as DTMF *N.
                client.Ui(() => buttons[0].PerformClick());
                Assert.True(client.Gateway.WaitFor("DTMF 1", 10000, from));
                // Contains on the line array needs an element equal to exactly "DTMF *", that is,
                // the star sent as its own digit.
                Assert.Contains("DTMF *", Lines(client, from));
                client.Click(client.Gui.Door.SpeakButton);
                Assert.True(client.Gateway.WaitFor("camera view ended by the client", 10000, from));

                // While a door call rings the gateway is busy: 486 shows the busy message.
                client.Gateway.Execute("call");
                Assert.True(client.Gateway.WaitFor("180 Ringing", 10000, from));
                client.Ui(() => buttons[0].PerformClick());
                Assert.True(client.Box("Kamera holen nicht möglich, da bereits ein Gespräch aktiv ist"));
                // The ringing door call can still be taken.
                client.Click(client.Gui.Door.SpeakButton);
                Assert.True(client.Gateway.WaitFor("door call accepted", 10000, from));
            }
        }

        [Fact]
        public void CallListShowsSelectsAndDeletes()
        {
            using (Client client = new Client())
            {
                client.Connect();
                client.Ui(() => client.Gui.Tab.SetActiveControl(client.Gui.CallLog));
                // Controls walks the whole control tree, and Single demands exactly one ListView
                // in it.
                ListView list = client.Ui(() => Controls(client.Gui.CallLog).OfType<ListView>().Single());
                Assert.True(Client.Until(() => client.Ui(() => list.Items.Count) == 3), "step 1");
                // Newest first as laid out: entries 3, 2, 1; unviewed bold, with video italic; each with its preview.
                string[] rows = client.Ui(() => list.Items.Cast<ListViewItem>().OrderBy(i => i.Position.Y).ThenBy(i => i.Position.X).Select(i => i.ImageKey + (i.Font.Bold ? "b" : "") + (i.Font.Italic ? "i" : "")).ToArray());
                Assert.Equal(new[] { "3b", "2bi", "1" }, rows);
                Assert.Equal(3, client.Ui(() => list.LargeImageList.Images.Count));

                // Items[0] is entry 3. Selecting it must mark it VIEWED at the gateway and then
                // drop its bold font.
                client.Ui(() => list.Items[0].Selected = true);
                Assert.True(Client.Until(() => client.Gateway.CallLog.Single(e => e.ID == 3).State == "VIEWED"), "step 2");
                Assert.True(Client.Until(() => client.Ui(() => !list.Items.Cast<ListViewItem>().Single(i => i.ImageKey == "3").Font.Bold)), "step 3");

                Button delete = client.Ui(() => Buttons(client.Gui.CallLog).Single(b => b.Text == "Löschen"));
                client.Ui(() => delete.PerformClick());
                Assert.True(Client.Until(() => client.Gateway.CallLog.All(e => e.ID != 3)), "step 4");
                Assert.True(Client.Until(() => client.Ui(() => list.Items.Count) == 2), "step 5");

                Button deleteAll = client.Ui(() => Buttons(client.Gui.CallLog).Single(b => b.Text == "Alle Löschen"));
                client.Ui(() => deleteAll.PerformClick());
                Assert.True(Client.Until(() => client.Gateway.CallLog.Count == 0), "step 6");
                Assert.True(Client.Until(() => client.Ui(() => list.Items.Count) == 0), "step 7");
                // Besides the empty log, the gateway must have received the delete-all request
                // itself.
                Assert.True(client.Gateway.WaitFor("call_log_del_all.cgi", 1000));
            }
        }

        static string[] Lines(Client client, int from) { return client.Gateway.LinesFrom(from); }

        /// <summary>
        /// Depth first, each control before its children. The recursion is lazy and runs only as
        /// far as it is enumerated.
        /// </summary>
        static IEnumerable<Control> Controls(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        static IEnumerable<Button> Buttons(Control control) { return Controls(control).OfType<Button>(); }
    }

    public class GatewayRuleTests
    {
        /// <summary>
        /// Fields are ID, door, time, image URL, video URL and state. The two cases differ only in
        /// a two-digit day versus a space-padded one-digit day, and the time is compared in UTC.
        /// </summary>
        [Theory]
        [InlineData("7|2|Sun Dec 13 12:05:57 UTC 2026|http://h/7.png|http://h/7.avi|OK", 13)]
        [InlineData("7|2|Sun Dec  6 12:05:57 UTC 2026|http://h/7.png|http://h/7.avi|OK", 6)]
        public void CallLogFromLineReadsBothDateForms(string line, int day)
        {
            CallLog log = CallLog.FromLine(line);
            Assert.Equal(7, log.ID);
            Assert.Equal(2, log.Door);
            Assert.Equal(new DateTime(2026, 12, day, 12, 5, 57, DateTimeKind.Utc), log.Time.ToUniversalTime());
            Assert.Equal("http://h/7.png", log.ImageUrl);
            Assert.Equal("http://h/7.avi", log.VideoUrl);
            Assert.False(log.Viewed);
        }

        [Theory]
        [InlineData("")]
        [InlineData("7|2|Sun Dec 13 12:05:57 UTC 2026|http://h/7.png|")]
        [InlineData("x|2|Sun Dec 13 12:05:57 UTC 2026|a||OK")]
        [InlineData("7|y|Sun Dec 13 12:05:57 UTC 2026|a||OK")]
        [InlineData("7|2|2026-12-13 12:05:57|a||OK")]
        public void CallLogFromLineRefusesShortOrBadLines(string line)
        {
            Assert.Null(CallLog.FromLine(line));
        }

        [Fact]
        public void DeleteAllOnlyWhenEveryEntryIsMarked()
        {
            List<CallLog> logs = new[] { "1|1|Sun Dec 13 12:05:57 UTC 2026|a||OK", "2|1|Sun Dec 13 12:06:57 UTC 2026|a||VIEWED" }
                .Select(CallLog.FromLine).ToList();
            logs[0].SetDeleted();
            Assert.False(CallListSynchronizer.DoDeleteAll(logs));
            logs[1].SetDeleted();
            Assert.True(CallListSynchronizer.DoDeleteAll(logs));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CameraListTakesOnlyEnabledCameraLines(bool byHost)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                    // ReadLine gives an empty line at the end of the headers and null at the end
                    // of the stream, and either one ends the loop.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string body = "has_camera2|1\nhas_camera4|0\nhas_camera5\nname|1\nhas_camera7|1\n";
                    // Content-Length uses the string length, which matches the byte count because
                    // the body is ASCII.
                    byte[] data = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(data, 0, data.Length);
                }
            });
            server.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Settings settings = new Settings { HostName = "127.0.0.1", HttpPort = port, UserName = "u", Password = "p" };
                CgiAccess cgi = byHost ? new CgiAccess("127.0.0.1", "u", "p", port) : new CgiAccess(settings);
                Assert.Equal(new List<int> { 2, 7 }, cgi.CameraList());
            }
            finally
            {
                // The join is bounded so a client that never connects cannot hang the test
                // forever.
                server.Join(10000);
                listener.Stop();
            }
        }
    }
}
