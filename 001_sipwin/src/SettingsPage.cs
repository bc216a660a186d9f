using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;

using LanteVio;
using LanteVio.Localisation;

namespace sipwin
{
    public partial class SettingsPage : Page
    {
        public delegate void OnDelegate();
        public delegate void OnSelectedSoundChangedDelegate(string soundName);

        private delegate void AddHostDelegate(string ip);
        private delegate void RemoveHostDelegate(string ip);
        private event OnDelegate _OnAccept;
        private event OnSelectedSoundChangedDelegate _OnSelectedSoundChanged;

        public event OnDelegate OnAccept
        {
            add { _OnAccept += value; }
            remove { _OnAccept -= value; }
        }

        public event OnSelectedSoundChangedDelegate OnSelectedSoundChanged
        {
            add { _OnSelectedSoundChanged += value; }
            remove { _OnSelectedSoundChanged -= value; }
        }
        
        public SettingsPage()
        {
            InitializeComponent();
            // The event is also raised by programmatic selection, so setting Settings can start a
            // ringtone.
            comboBoxSound.SelectedValueChanged += delegate(object sender, EventArgs e)
            {
                if (_OnSelectedSoundChanged != null &&
                    comboBoxSound.SelectedIndex >= 0)
                {
                    _OnSelectedSoundChanged(comboBoxSound.Items[comboBoxSound.SelectedIndex] as string);
                }
            };
            button1.Click += delegate(object sender, EventArgs e)
            {
                if (_OnAccept != null)
                    _OnAccept();                
            };
        }

        /// <summary>
        /// Called from the SSDP receiver's thread; the update is posted to the UI thread and does
        /// not wait.
        /// </summary>
        public void AddHost(String ip)
        {
            if (listBox1.InvokeRequired)
                listBox1.BeginInvoke(new AddHostDelegate(AddHost), new object [] {ip});
            else
                listBox1.Items.Add(ip);
        }

        public void RemoveHost(String ip)
        {
            if (listBox1.InvokeRequired)
                listBox1.BeginInvoke(new RemoveHostDelegate(RemoveHost), new object[] { ip });
            else
                listBox1.Items.Remove(ip);
        }

        public Settings Settings
        {
            // Builds a new Settings from the controls on every get; changes to the returned object
            // do not reach the page.
            get
            {
                var settings = new Settings();
                settings.HostName = textBoxHost.Text;
                settings.SipPort = (int)numericUpDownSipPort.Value;
                settings.HttpPort = (int)numericUpDown80.Value;
                settings.UserName = textBoxUserName.Text;
                settings.Password = textBoxPassword.Text;
                settings.RtpVideoPort = (int)numericUpDownRtpVideoPort.Value;
                settings.RtpAudioPort = (int)numericUpDownRtpAudioPort.Value;
                settings.RtpEarlyMediaPort = (int)numericUpDownRtpEarlyMediaPort.Value;
                // Null when no sound is selected; GetSelectedSound then supplies the default.
                settings.SelectedSound = comboBoxSound.SelectedItem as string;
                return settings;
            }            
            set
            {
                // The set is posted asynchronously off the UI thread, so the controls may not show
                // the values yet when it returns.
                if (InvokeRequired)
                    BeginInvoke(new Action<Settings>(s => Settings = s), new object[] { value });
                else
                {
                    textBoxHost.Text = value.HostName;
                    // NumericUpDown throws if a value is outside its Minimum..Maximum range.
                    numericUpDownSipPort.Value = value.GetSipPort();
                    numericUpDown80.Value = value.GetHttpPort();
                    textBoxUserName.Text = value.UserName;
                    textBoxPassword.Text = value.Password;                    
                    numericUpDownRtpVideoPort.Value = value.GetRtpVideoPort();
                    numericUpDownRtpAudioPort.Value = value.GetRtpAudioPort();
                    numericUpDownRtpEarlyMediaPort.Value = value.GetRtpEarlyMediaPort();
                    var sound = value.SelectedSound;
                    if (string.IsNullOrEmpty(sound))
                        sound = "Klingelton1";
                    // A name not in the list leaves the selection unchanged.
                    comboBoxSound.SelectedItem = sound;
                }
            }
        }
    }
}
