/*
 * Starts the client. A named mutex limits it to one running instance. Run then loads the language
 * and stored settings, sets up the receivers and the SIP service, wires the GUI buttons and
 * settings page to them, and runs the main form. Exceptions escaping Run are written to the
 * console rather than shown to the user.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using LanteVio;
using LanteVio.Localisation;

namespace sipwin
{
    public static class MainClass
    {
        public static void Main(string[] args)
        {
            bool createdNew;
            // If another process already holds the mutex, createdNew is false and this one exits
            // at once; the using block keeps the mutex held for the whole of Run.
            using (new Mutex(true, "Local\\SKSGWClient", out createdNew))
            {
                if (!createdNew)
                    return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);
                try
                {
                    Run();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }
        }

        public static void Run()
        {
            var languageFile = "language.ts";
            Language.Load(Common.GetAbsoluteFileName(languageFile));
            // CreateDirectory makes sure the application-data folder exists before the settings
            // path is built under it, and returns the folder if it is already there.
            var settingsFile = Path.Combine(
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName, "meltenex-gw-client.cfg.xml");
            var ssdp = new SsdpReceiver("urn:schemas-upnp-org:device:meltenex:1");
            Settings settings;
            try
            {
                // A missing or unreadable settings file falls back to empty login data, which
                // later sends the user to the settings page.
                settings = Settings.FromFile(settingsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
                settings = new Settings();
                settings.HostName = "";
                settings.SipPort = Settings.DefaultSipPort;
                settings.UserName = "";
                settings.Password = "";
            }

            // The same UDP client is a source for the stream redirect and is also handed to the
            // SIP service.
            var udpClient = new UdpClient(9078);
            var redirect = new StreamRedirect(
                new IPEndPoint(IPAddress.Loopback, 34394),
                new UdpClient[]
                {
                    MulticastReceiver.Create(new IPEndPoint(IPAddress.Parse("239.43.126.56"), 5550)),
                    udpClient
                });

            var gui = new Gui();
            // The handler is set before the first message so startup logging reaches the GUI.
            Log.SetHandler(gui.Log.AddMessage);
            Log.Message("starting");

            var media = new Media(gui.Door.VideoControl, settings);
            var sip = new SipService(media, gui, udpClient);

            gui.Door.Special.OnButtonClick += delegate()
            {
                sip.SendSKey();
            };
            gui.Door.Light.OnButtonClick += delegate()
            {
                sip.SendLight();
            };
            gui.Door.Door.OnButtonClick += delegate()
            {
                sip.OpenDoor();
            };

            // Discovered hosts are added to and removed from the settings page's host list; those
            // methods marshal onto the UI thread themselves.
            ssdp.OnAdded += gui.Settings.AddHost;
            ssdp.OnRemoved += gui.Settings.RemoveHost;

            gui.Settings.Settings = settings;
            gui.Settings.OnAccept += delegate()
            {
                // Accept saves the file first, then reconfigures SIP with the same object the page
                // edited.
                gui.Settings.Settings.ToFile(settingsFile);
                sip.UpdateSettings(gui.Settings.Settings);
            };
            gui.Settings.OnSelectedSoundChanged += delegate(string soundName)
            {
                media.StartRingtone(soundName, false);
            };

            // Without host, user name and password, SIP is not configured until the user accepts
            // settings.
            if (!settings.IsComplete)
            {
                gui.Tab.SetActiveControl(gui.Settings);
                gui.Status.Text = Language.Translate("Unvollständige Login Daten");
            }
            else
                sip.UpdateSettings(settings);

            gui.MainForm.SizeChanged += delegate(object sender, EventArgs e)
            {
                // Minimizing the window stops a ringing tone.
                if (gui.MainForm.WindowState == FormWindowState.Minimized)
                    media.StopRingtone();
            };
            // Closing hides the form first, then disposes SIP, the redirect and discovery in that
            // order.
            gui.MainForm.Closed += delegate(object sender, EventArgs e)
            {
                gui.MainForm.Visible = false;
                sip.Dispose();
                redirect.Dispose();
                ssdp.Dispose();
            };

            Application.Run(gui.MainForm);
        }
    }
}
