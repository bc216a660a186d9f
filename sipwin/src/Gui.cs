using System;
using System.Windows.Forms;
using System.Drawing;
using LanteVio.Localisation;
using System.Reflection;

namespace sipwin
{
	/// <summary>gui class</summary>
	public class Gui
	{
		/// <summary>
		/// Set by the tray menu exit so closing skips the confirmation question.
		/// </summary>
		private bool _CloseRequested;
		/// <summary>Pagecontrol for external acces</summary>
		private CallLogPage _CallLog;
		/// <summary>Pagecontrol for external acces</summary>
		private DoorPage _Door;
		/// <summary>Pagecontrol for external acces</summary>
		private CameraPage _Camera;
		/// <summary>Pagecontrol for external acces</summary>
		private SettingsPage _Settings;
		/// <summary>Pagecontrol for external acces</summary>
		private LogPage _Log;
		/// <summary>Container for external acces</summary>
		private CTab _Tab;
		/// <summary>Status bar for external acces</summary>
		private StatusBar _Status;
		/// <summary>sipwin Mainform for external acces</summary>
		private Form _MainForm;
		/// <summary>delegate for cross objectcalls</summary>
		public delegate void SetStatusDelegate(String status);
		/// <summary>
		/// Gui class
		/// </summary>
		public Gui() :base()
		{
			_CloseRequested = false;
			_CallLog=new CallLogPage();
			_Door=new DoorPage(Orientation.Vertical);
			_Camera=new CameraPage();
			_Settings=new SettingsPage(Orientation.Vertical);
			_Log=new LogPage();
			_Tab=new CTab(Orientation.Vertical);
			_Tab.AddTab(Resources.BuildButtonTabDoor(),_Door);
			_Tab.AddTab(Resources.BuildButtonTabCallList(),_CallLog);
			_Tab.AddTab(Resources.BuildButtonTabCamera(), _Camera);
			_Tab.AddTab(Resources.BuildButtonTabSettings(),_Settings);
			_Status=new StatusBar();
			_Status.Text="";
				// The untranslated title is also the tray text and the autostart registry value
				// name, so a change orphans existing autostart entries.
				string appTitel= Language.Translate("meltenex Gateway-Client");
				string title=appTitel+" - "+Assembly.GetExecutingAssembly().GetName().Version;
			_MainForm=new Form();
			_MainForm.Text=title;
			_MainForm.Icon=Resources.BuildIcon();
			_MainForm.FormClosing+=new FormClosingEventHandler(delegate (object sender, FormClosingEventArgs e)
			{
				// Only a user close asks; shutdown or other reasons, and the tray exit, close
				// without a question.
				if (e.CloseReason == CloseReason.UserClosing && !_CloseRequested)
				{
					e.Cancel = MessageBox.Show(_MainForm, Language.Translate("Möchten Sie {0} wirklich beenden?", appTitel), appTitel, MessageBoxButtons.YesNo) != DialogResult.Yes;
				}
			});
			_MainForm.SizeChanged+=delegate(object sender,EventArgs e)
			{
				// Minimizing hides the form so the app lives only in the tray until the icon is
				// clicked.
				if (_MainForm.WindowState==FormWindowState.Minimized)
				{
					_MainForm.Hide();
					_MainForm.Visible=false;
				}
			};
			NotifyIcon icon=new NotifyIcon();
			icon.Icon=Resources.BuildIcon();
			icon.Visible=true;
			icon.Text=appTitel;
			icon.Click+=delegate(Object sender,EventArgs e)
			{
				ShowMainForm();
			};
			AutoStart autostart=new AutoStart(appTitel);
			ContextMenu cm=new ContextMenu();
			cm.MenuItems.Add(appTitel+" "+Language.Translate("Beenden"),delegate(Object sender,EventArgs e)
			{
				_CloseRequested=true;
				_MainForm.Close();
			});

			// Declared before the handler so the lambda can capture it and refresh its own check
			// mark.
			MenuItem mi=null;
			mi=cm.MenuItems.Add(Language.Translate("Automatisch mit Windows starten"),delegate(Object sender,EventArgs e)
			{
				// Toggling writes or deletes the Run registry value; the check mark is re-read
				// from the registry afterwards.
				autostart.Active=!autostart.Active;
				mi.Checked=autostart.Active;
			});
			mi.Checked=autostart.Active;
			icon.ContextMenu=cm;

			// The form is shrunk before adding controls and resized afterwards, so docked layout
			// is recomputed at 640x480.
			_MainForm.Width=1;
			_MainForm.Height=1;
			_MainForm.Controls.Add(CFramer.CreateFramed(_Tab,10,0,10,10));
			_MainForm.Controls.Add(_Status);
			_MainForm.Width=640;
			_MainForm.Height=480;
			_MainForm.Closed+=delegate(Object sender,EventArgs e)
			{
				// Hiding the tray icon on close keeps a stale icon from staying in the
				// notification area.
				icon.Visible=false;
			};
		}
		/// <summary>Pagecontrol for external acces</summary>
		public CallLogPage CallLog
		{
			get { return _CallLog; }
		}
		/// <summary>Pagecontrol for external acces</summary>
		public DoorPage Door
		{
			get { return _Door; }
		}
		/// <summary>Pagecontrol for external acces</summary>
		public CameraPage Camera
		{
			get { return _Camera; }
		}
		/// <summary>Pagecontrol for external acces</summary>
		public SettingsPage Settings
		{
			get { return _Settings; }
		}
		/// <summary>Pagecontrol for external acces</summary>
		public LogPage Log
		{
			get { return _Log; }
		}
		/// <summary>Container for external acces</summary>
		public CTab Tab
		{
			get { return _Tab; }
		}
		/// <summary>Status bar for external acces</summary>
		public StatusBar Status
		{
			get { return _Status; }
		}
		/// <summary>sipwin Mainform for external acces</summary>
		public Form MainForm
		{
			get { return _MainForm; }
		}
		/// <summary>delegate of show main form</summary>
		private delegate void ShowMainFormDelegate();
		/// <summary>show main form</summary>
		public void ShowMainForm()
		{
			if (_MainForm.InvokeRequired)
			{
				// Tray clicks or other threads may call this; BeginInvoke queues it on the UI
				// thread without waiting.
				_MainForm.BeginInvoke(new ShowMainFormDelegate(ShowMainForm));
				return;
			}
			_MainForm.Show();
			// Show alone leaves a minimized window minimized, so the state is reset to Normal.
			_MainForm.WindowState=FormWindowState.Normal;
			_MainForm.BringToFront();
			_MainForm.MaximizeBox=false;
		}
		/// <summary>set status bar text</summary>
		/// <param name="status">status</param>
		public void SetStatus(String status)
		{
			if (_Status.InvokeRequired)
			{
				_Status.BeginInvoke(new SetStatusDelegate(SetStatus),status);
				return;
			}
			_Status.Text=status;
		}
	}
}
