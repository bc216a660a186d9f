/*
 * Edits a Settings object through a form of host, port, login and ringtone fields laid out as
 * label and field rows. The Settings setter copies values into the controls. Accept copies them
 * back into the same object and raises OnAccept, while Reject reloads the controls and drops any
 * edits. Hosts found on the network can be added or removed from any thread. When the typed host
 * matches a listed one, the port fields are reset to defaults and locked.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;

namespace sipwin
{
    public class SettingsPage : Page
    {
        #region Fields
        /// <summary>
        /// An editable drop-down, so the user can type any host or pick a discovered one.
        /// </summary>
        private ComboBox _HostName;
        private IntBox _SipPort;
        private IntBox _HttpPort;
        private IntBox _RtpEarlyMediaPort;
        private IntBox _RtpVideoPort;
        private IntBox _RtpAudioPort;
        private TextBox _UserName;
        private TextBox _Password;
        private Button _Accept;
        private Button _Reject;
        private ComboBox _Sound;
        /// <summary>
        /// Shared with the caller, not copied: SettingsFromControls writes into this same instance.
        /// </summary>
        private Settings _Settings;
        #endregion

        #region Event declarations
        public delegate void OnAcceptDelegate();
        public event OnAcceptDelegate OnAccept;

        public delegate void OnSelectedSoundChangedDelegate(string soundName);
        public event OnSelectedSoundChangedDelegate OnSelectedSoundChanged;
        #endregion

        #region Constructor
        public SettingsPage(Orientation orientation)
        {
            _HostName = new ComboBox();
            _HostName.DropDownStyle = ComboBoxStyle.DropDown;
            // Typing or picking a host rechecks whether the port fields should be locked.
            _HostName.TextChanged += (sender, e) =>
            {
                CheckHostPort();
            };
            _SipPort = new IntBox();
            _HttpPort = new IntBox();
            _RtpVideoPort = new IntBox();
            _RtpAudioPort = new IntBox();
            _RtpEarlyMediaPort = new IntBox();
            _Sound = new ComboBox();
            _Sound.DropDownStyle = ComboBoxStyle.DropDownList;
            // Filled once at construction, so wave files added later are not listed on this page.
            _Sound.Items.AddRange(Resources.GetSounds());
            // Also fires when SettingsToControls changes the selection, for example on Reject.
            _Sound.SelectedIndexChanged += (sender, e) =>
            {
                if (OnSelectedSoundChanged != null)
                    OnSelectedSoundChanged(_Sound.SelectedItem.ToString());
			};

			// These defaults are what ResetToDefault restores when a discovered host is chosen.
			_SipPort.DefaultValue = Settings.DefaultSipPort;
            _HttpPort.DefaultValue = Settings.DefaultHttpPort;
            _RtpVideoPort.DefaultValue = Settings.DefaultRtpVideoPort;
            _RtpAudioPort.DefaultValue = Settings.DefaultRtpAudioPort;
            _RtpEarlyMediaPort.DefaultValue = Settings.DefaultRtpEarlyMediaPort;
            _UserName = new TextBox();
            _Password = new TextBox();

            #region Set dock controls
            _HostName.Dock = DockStyle.Fill;
            _SipPort.Dock = DockStyle.Fill;
            _HttpPort.Dock = DockStyle.Fill;
            _RtpVideoPort.Dock = DockStyle.Fill;
            _RtpAudioPort.Dock = DockStyle.Fill;
            _RtpEarlyMediaPort.Dock = DockStyle.Fill;
            _UserName.Dock = DockStyle.Fill;
            _Password.Dock = DockStyle.Fill;
            _Sound.Dock = DockStyle.Fill;
            #endregion

            _Accept = new Button();
            _Reject = new Button();
            _Accept.Dock = DockStyle.Fill;
            _Reject.Dock = DockStyle.Fill;
            _Accept.Text = LanteVio.Localisation.Language.Translate("Übernehmen");
            _Reject.Text = LanteVio.Localisation.Language.Translate("Verwerfen");

            // Controls are copied into the shared Settings before listeners run, so handlers read
            // the new values.
            _Accept.Click += (sender, e) =>
                {
                    SettingsFromControls();
                    if (this.OnAccept != null)
                        this.OnAccept();
                };

            _Reject.Click += (sender, e) =>
                {
                    SettingsToControls();
                };

            // Each AddControls call adds one line holding a label and its field; the last line
            // holds the two buttons.
            CTable table = new CTable(orientation);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("meltenex Gateway Adresse"), Dock = DockStyle.Fill }, _HostName);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("SIP Port"), Dock = DockStyle.Fill }, _SipPort);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("HTTP Port"), Dock = DockStyle.Fill }, _HttpPort);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("RTP EarlyMedia Port"), Dock = DockStyle.Fill }, _RtpEarlyMediaPort);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("RTP Video Port"), Dock = DockStyle.Fill }, _RtpVideoPort);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("RTP Audio Port"), Dock = DockStyle.Fill }, _RtpAudioPort);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("Benutzername"), Dock = DockStyle.Fill }, _UserName);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("Passwort"), Dock = DockStyle.Fill }, _Password);
            table.AddControls(new Label { Text = LanteVio.Localisation.Language.Translate("Klingelton"), Dock = DockStyle.Fill }, _Sound);
            table.AddControls(_Accept, _Reject);
            Controls.Add(table);
        }
        #endregion

        #region Settings
        /// <summary>
        /// Setting this fills the form; Accept and Reject both work on the object given here.
        /// </summary>
        public Settings Settings
        {
            get { return _Settings; }
            set
            {
                _Settings = value;
                SettingsToControls();
            }
        }

        /// <summary>
        /// Ports go through the Get methods, so a stored 0 shows the default; for example, SIP port
        /// 0 shows 5060.
        /// </summary>
        private void SettingsToControls()
        {
            _HostName.Text = _Settings.HostName;
            _SipPort.Value = _Settings.GetSipPort();
			_HttpPort.Value = _Settings.GetHttpPort();
            _RtpEarlyMediaPort.Value = _Settings.GetRtpEarlyMediaPort();
            _RtpVideoPort.Value = _Settings.GetRtpVideoPort();
            _RtpAudioPort.Value = _Settings.GetRtpAudioPort();
            _UserName.Text = _Settings.UserName;
            _Password.Text = _Settings.Password;
            _Sound.SelectedItem = _Settings.GetSelectedSound();
        }

        /// <summary>
        /// Stores port values as displayed, defaults included. No selected sound is saved as null,
        /// which GetSelectedSound later turns into its fallback name.
        /// </summary>
        private void SettingsFromControls()
        {
            _Settings.HostName = _HostName.Text;
            _Settings.SipPort = _SipPort.Value;
            _Settings.HttpPort = _HttpPort.Value;
            _Settings.RtpEarlyMediaPort = _RtpEarlyMediaPort.Value;
            _Settings.RtpVideoPort = _RtpVideoPort.Value;
            _Settings.RtpAudioPort = _RtpAudioPort.Value;
            _Settings.UserName = _UserName.Text;
            _Settings.Password = _Password.Text;
            if (_Sound.SelectedItem != null)
                _Settings.SelectedSound = _Sound.SelectedItem.ToString();
            else
                _Settings.SelectedSound = null;
        }
        #endregion

        #region GuiMenu Members
        public override void onPageActiveChanged(bool active)
        {
        }
        #endregion

        #region Host and Port Handling
        /// <summary>
        /// Invoke blocks the caller until the UI thread has added the address as text and rechecked
        /// the ports. Adding the same address twice lists it twice.
        /// </summary>
        public void AddHost(IPAddress address)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new OnHost(this.AddHost), new object[] { address });
            }
            else
            {
                _HostName.Items.Add(address.ToString());
                CheckHostPort();
            }
        }

        /// <summary>
        /// Removes the first entry with the same text; if the host field shows that address, the
        /// port fields unlock again.
        /// </summary>
        public void RemoveHost(IPAddress address)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new OnHost(this.RemoveHost), new object[] { address });
            }
            else
            {
                _HostName.Items.Remove(address.ToString());
                CheckHostPort();
            }
        }

        private delegate void OnHost(IPAddress address);

        /// <summary>
        /// Locks the port fields when the host text exactly matches a listed host, resetting them
        /// to defaults first. Any other text unlocks them but keeps their current values. The
        /// comparison is case-sensitive string equality.
        /// </summary>
        private void CheckHostPort()
        {
            bool bAuto = false;
            foreach (string host in _HostName.Items)
            {
                if (host == _HostName.Text)
                {
                    bAuto = true;
                    _SipPort.ResetToDefault();
                    _HttpPort.ResetToDefault();
                    _RtpVideoPort.ResetToDefault();
                    _RtpAudioPort.ResetToDefault();
                    _RtpEarlyMediaPort.ResetToDefault();
                }
            }

            _SipPort.Enabled = !bAuto;
			_HttpPort.Enabled = !bAuto;
            _RtpVideoPort.Enabled = !bAuto;
            _RtpAudioPort.Enabled = !bAuto;
            _RtpEarlyMediaPort.Enabled = !bAuto;
        }
        #endregion
    }
}
