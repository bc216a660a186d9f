/*
 * Tests the WinForms client: the settings page, how the main window is assembled, the tab control,
 * the autostart entry, the SSDP host list, the settings file and ringtone playback. UI tests run
 * on their own STA thread through OnUi, and Pump keeps that thread's message loop going while it
 * polls for a condition. All<T> collects controls by exact type in the order they were added, so
 * indexes such as ports[0] for the SIP port depend on the page's layout order. Private fields are
 * reached by reflection to shorten the SSDP timeout and to get the libvlc player handle, which is
 * then queried through the P/Invoke declarations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanteVio;
using sipwin;
using Xunit;

namespace Tests
{
    // One class: the tests share the fixed SSDP port 1900 and the WinForms driver, so they run one after another.
    public class SipwinTests
    {
        /// <summary>
        /// Direct libvlc calls for player state, current media, duration in milliseconds and
        /// release. Only the ringtone test uses them.
        /// </summary>
        [DllImport("libvlc")] static extern int libvlc_media_player_get_state(IntPtr player);
        [DllImport("libvlc")] static extern IntPtr libvlc_media_player_get_media(IntPtr player);
        [DllImport("libvlc")] static extern long libvlc_media_get_duration(IntPtr media);
        [DllImport("libvlc")] static extern void libvlc_media_release(IntPtr media);

        // Runs the body on its own STA thread (the WinForms UI thread) and rethrows what it throws.
        static void OnUi(Action body)
        {
            // An exception thrown on another thread would not fail the test by itself, so it is
            // kept here and rethrown. ExceptionDispatchInfo keeps its original stack trace.
            Exception error = null;
            var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The UI body gets 60 s before the test fails.
            Assert.True(thread.Join(60000), "UI thread did not finish");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static bool Pump(Func<bool> done, int ms)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents lets queued UI work run, such as events raised from SSDP, while the test
            // thread waits.
            while (!done() && watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            // done is checked once more, so a condition met during the last sleep still counts.
            // done may run many times, which the SSDP test uses to resend.
            return done();
        }

        // Controls of exactly type T in the order they were added (Mono's inner combo-box parts are subclasses).
        static List<T> All<T>(Control root) where T : Control
        {
            // Walks depth first, parent before children, so results follow the order in which
            // controls were added.
            var found = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c.GetType() == typeof(T)) found.Add((T)c);
                found.AddRange(All<T>(c));
            }
            return found;
        }

        static SettingsPage ShownPage(Form form)
        {
            // The page fills the form, and the form is shown before the test sets values and reads
            // controls.
            var page = new SettingsPage(Orientation.Vertical) { Dock = DockStyle.Fill };
            form.Controls.Add(page);
            form.Show();
            return page;
        }

        [Fact]
        public void SettingsPageShowsAcceptsAndRejects()
        {
            OnUi(() =>
            {
                using (var form = new Form())
                {
                    var page = ShownPage(form);
                    var settings = new Settings { HostName = "gw.local", SipPort = 5070, UserName = "anna", Password = "pw", SelectedSound = "Klingelton2" };
                    page.Settings = settings;
                    var combos = All<ComboBox>(page);
                    var ports = All<IntBox>(page);
                    var texts = All<TextBox>(page);
                    var buttons = All<Button>(page);
                    // combos are host then sound. ports[0] is SIP and ports[1] is HTTP, and the
                    // unset HTTP port shows its default 80. texts are user then password.
                    Assert.Equal(new object[] { "gw.local", 5070, 80, 0, "anna", "pw", "Klingelton2" },
                        new object[] { combos[0].Text, ports[0].Value, ports[1].Value, ports[4].Value, texts[0].Text, texts[1].Text, combos[1].SelectedItem });
                    int accepted = 0;
                    page.OnAccept += () => accepted++;

                    ports[0].Text = "12345678901";   // too large for an int: the default
                    // The 11-digit text overflows int, so Value falls back to 5060.
                    Assert.Equal(5060, ports[0].Value);
                    texts[0].Text = "bert";
                    ports[0].Text = "5080";
                    // Discard reloads every field from Settings and does not raise OnAccept.
                    buttons[1].PerformClick();   // Verwerfen
                    Assert.Equal("anna", texts[0].Text);
                    Assert.Equal(5070, ports[0].Value);
                    Assert.Equal(0, accepted);

                    texts[0].Text = "bert";
                    ports[1].Text = "8080";
                    combos[1].SelectedItem = "Klingelton1";
                    // Accept writes the fields into the same Settings object and raises OnAccept
                    // once. SipPort stays 5070 because discard had reset that field.
                    buttons[0].PerformClick();   // Übernehmen
                    Assert.Equal(1, accepted);
                    Assert.Equal(new object[] { "gw.local", 5070, 8080, "bert", "pw", "Klingelton1" },
                        new object[] { settings.HostName, settings.SipPort, settings.HttpPort, settings.UserName, settings.Password, settings.SelectedSound });
                }
            });
        }

        [Fact]
        public void GuiBuildsTabsPagesAndArt()
        {
            OnUi(() =>
            {
                // Gui is not disposable, so the main form is disposed in finally.
                var gui = new Gui();
                try
                {
                    Assert.StartsWith("meltenex Gateway-Client - ", gui.MainForm.Text);
                    Assert.NotNull(gui.MainForm.Icon);
                    Assert.Same(gui.MainForm, gui.Status.Parent);
                    // The door page is active first: four tab buttons plus its four buttons and the screen.
                    Assert.Equal(8, All<CButton>(gui.Tab).Count);
                    Assert.NotNull(((PictureBox)gui.Door.VideoControl).Image);
                    gui.Tab.SetActiveControl(gui.Settings);
                    // Only the fourth tab button is active. The settings page is attached and the
                    // door page is detached.
                    Assert.Equal(new[] { false, false, false, true }, All<CButton>(gui.Tab).Select(b => b.IsActive));
                    Assert.NotNull(gui.Settings.Parent);
                    Assert.Null(gui.Door.Parent);
                    Assert.Contains("Klingelton1", All<ComboBox>(gui.Settings)[1].Items.Cast<string>());
                }
                finally
                {
                    gui.MainForm.Dispose();
                }
            });
        }

        [Fact]
        public void TabWithoutPageSelectsAndSwitches()
        {
            OnUi(() =>
            {
                // A tab with a null page must not stop the page of a later tab from being found
                // and attached.
                using (var tab = new CTab())
                {
                    var page = new CameraPage();
                    tab.AddTab(Resources.BuildButtonTabDoor(), null);
                    tab.AddTab(Resources.BuildButtonTabCamera(), page);
                    tab.SetActiveControl(page);
                    Assert.NotNull(page.Parent);
                }
            });
        }

        [Fact]
        public void AutoStartOffWithoutEntry()
        {
            // The Run key as the README has it created; the entry itself is missing.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            // The Run key exists, so only the missing value is exercised. Clearing Active must
            // then read back false without throwing.
            var autostart = new AutoStart("sipwin tests");
            autostart.Active = false;
            Assert.False(autostart.Active);
        }

        [Fact]
        public void SsdpAnnouncementListsHostAndLocksPorts()
        {
            const string urn = "urn:schemas-upnp-org:device:meltenex:1";
            OnUi(() =>
            {
                using (var form = new Form())
                using (var ssdp = new SsdpReceiver(urn))
                using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var page = ShownPage(form);
                    // An empty host name with SIP port 5070 shows the state before discovery.
                    page.Settings = new Settings { HostName = "", SipPort = 5070 };
                    ssdp.OnAdded += page.AddHost;
                    ssdp.OnRemoved += page.RemoveHost;
                    var host = All<ComboBox>(page)[0];
                    var ports = All<IntBox>(page);
                    var note = Encoding.UTF8.GetBytes("NOTIFY * HTTP/1.1\r\nNT: " + urn + "\r\nNTS: ssdp:alive\r\n\r\n");
                    Assert.True(Pump(() =>
                    {
                        if (host.Items.Count == 0) sender.Send(note, note.Length, new IPEndPoint(IPAddress.Loopback, 1900));
                        return host.Items.Contains("127.0.0.1");
                    }, 10000));
                    Assert.Equal(5070, ports[0].Value);
                    Assert.True(ports[0].Enabled);

                    host.SelectedItem = "127.0.0.1";
                    // Choosing a discovered host loads defaults into all five port boxes and
                    // disables them. Typing another host enables them again.
                    Assert.Equal(new[] { 5060, 80, 0, 0, 0 }, ports.Select(p => p.Value));
                    Assert.All(ports, p => Assert.False(p.Enabled));
                    host.Text = "10.1.2.3";
                    Assert.True(ports[0].Enabled);

                    // A host silent for longer than the advertise time (one minute, shortened here) leaves the list.
                    typeof(SsdpReceiver).GetField("_MaxAdvertise", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ssdp, TimeSpan.FromMilliseconds(300));
                    // No more NOTIFYs are sent, so after the shortened 300 ms the host is removed
                    // through OnRemoved.
                    Assert.True(Pump(() => host.Items.Count == 0, 10000));
                }
            });
        }

        [Fact]
        public void SettingsSurviveFileRoundTrip()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg.xml");
            try
            {
                // SipPort 0 is stored as unset. On reading, GetSipPort gives 5060, the audio port
                // stays 0 and the sound falls back to Klingelton1. Host, user and password
                // together make the settings complete.
                new Settings { HostName = "gw", SipPort = 0, HttpPort = 8080, RtpVideoPort = 4000, UserName = "u", Password = "p" }.ToFile(file);
                var read = Settings.FromFile(file);
                Assert.Equal(new object[] { "gw", 5060, 8080, 4000, 0, "u", "p", "Klingelton1", true },
                    new object[] { read.HostName, read.GetSipPort(), read.GetHttpPort(), read.GetRtpVideoPort(), read.GetRtpAudioPort(), read.UserName, read.Password, read.GetSelectedSound(), read.IsComplete });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("", "u", "p")]
        [InlineData("gw", null, "p")]
        [InlineData("gw", "u", "")]
        public void SettingsWithoutHostUserOrPasswordAreIncomplete(string host, string user, string password)
        {
            // Each row leaves one of host, user or password empty or null, and any one of them
            // missing makes the settings incomplete.
            Assert.False(new Settings { HostName = host, UserName = user, Password = password }.IsComplete);
        }

        [Fact]
        public void MediaPlaysRingtoneThroughLibvlc()
        {
            // A bare Control and default Settings are enough to play a ringtone, and using
            // disposes the player.
            using (var media = new Media(new Control(), new Settings()))
            {
                media.StartRingtone("Klingelton1", false);
                var player = typeof(Media).GetField("_RingtonePlayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(media);
                var handle = (IntPtr)player.GetType().GetField("_Handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player);
                // Without a sound card the tone ends at once, so the proof that libvlc opened and demuxed the .wav
                // is the 1 s length it read from it (a file it cannot open leaves -1). States: 6 ended, 7 error.
                var watch = Stopwatch.StartNew();
                // Polls every 5 ms for up to 10 s, until the state reaches 6 or higher.
                int state;
                while ((state = libvlc_media_player_get_state(handle)) < 6 && watch.ElapsedMilliseconds < 10000)
                    Thread.Sleep(5);
                var item = libvlc_media_player_get_media(handle);
                long length = libvlc_media_get_duration(item);
                libvlc_media_release(item);
                Assert.Equal(6, state);
                // 900 to 1100 ms allows for rounding around the file's 1 s length.
                Assert.InRange(length, 900, 1100);
                media.StopRingtone();
            }
        }
    }
}
