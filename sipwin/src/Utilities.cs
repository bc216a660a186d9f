/*
 * Holds shared helpers: random colors and orientation flipping, a grid layout control, and the
 * Settings record saved to and loaded from XML. CTable grows by one column or row per AddControls
 * call and spreads that call's controls across it, adding cells on the other axis as needed.
 * Settings keeps raw port values, where 0 means unset, and offers Get methods that substitute
 * defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace sipwin
{
    public static class Helper
    {
        private static Random _Random = new Random();

        public static Color GetRandomColor()
        {
            // Red, green and blue come from the low three bytes of one random non-negative int;
            // the three-argument FromArgb makes the color fully opaque.
            var value = _Random.Next();
            return Color.FromArgb(
                value % 256,
                (value >> 8) % 256,
                (value >> 16) % 256);
        }

        public static Orientation InvertOrientation(Orientation orientation)
        {
            return orientation == Orientation.Horizontal ?
                Orientation.Vertical : Orientation.Horizontal;
        }
    }

    /// <summary>
    /// Unlike CList, each AddControls call adds one whole line holding several controls, so
    /// repeated calls build a grid.
    /// </summary>
    public class CTable : Control
    {
        private TableLayoutPanel _Panel;
        private Orientation _Orientation;

        public CTable(Orientation orientation)
        {
            Dock = DockStyle.Fill;
            _Orientation = orientation;
            _Panel = new TableLayoutPanel();
            _Panel.Dock = DockStyle.Fill;
            Controls.Add(_Panel);
        }

        public void AddControls(params Control [] controls)
        {
            AddControls(50, controls);
        }

        /// <summary>
        /// Horizontal: each call adds a column sized by percent, with its controls going down the
        /// rows. Vertical: each call adds a row, with its controls going across the columns. Cells
        /// added on the other axis get 100 each and so share that space equally. Example: vertical,
        /// a call with two controls and then one with one control gives 2 rows and 2 columns, with
        /// the second row's right cell empty.
        /// </summary>
        public void AddControls(float percent, params Control[] controls)
        {
            if (_Orientation == Orientation.Horizontal)
            {
                _Panel.ColumnCount++;
                _Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percent));
                int row = 0;
                foreach (var control in controls)
                {
                    if (_Panel.RowCount <= row)
                    {
                        _Panel.RowCount++;
                        _Panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    }
                    // A null entry leaves its cell empty but still advances, so nulls can be used
                    // to skip positions.
                    if (control != null)
                        _Panel.Controls.Add(control, _Panel.ColumnCount - 1, row);
                    row++;
                }          
            }
            else
            {
                _Panel.RowCount++;
                _Panel.RowStyles.Add(new RowStyle(SizeType.Percent, percent));
                int column = 0;
                foreach (var control in controls)
                {
                    if (_Panel.ColumnCount <= column)
                    {
                        _Panel.ColumnCount++;
                        _Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    }
                    if (control != null)
                        _Panel.Controls.Add(control, column, _Panel.RowCount - 1);
                    column++;
                }
            }
        }
    }

    public class Settings
    {
        /// <summary>
        /// Zero also marks an unset stored port; the RTP defaults are themselves 0, so their Get
        /// methods return 0 when unset.
        /// </summary>
        public const int DefaultSipPort = 5060;
        public const int DefaultHttpPort = 80;

        public const int DefaultRtpVideoPort = 0;
        public const int DefaultRtpAudioPort = 0;
        public const int DefaultRtpEarlyMediaPort = 0;

        public Settings()
        {
        }

        public String HostName
        {
            get;
            set;
        }

        public Int32 SipPort
        {
            get;
            set;
        }

        public Int32 HttpPort
        {
            get;
            set;
        }

        public Int32 RtpEarlyMediaPort
        {
            get;
            set;
        }

        public Int32 RtpVideoPort
        {
            get;
            set;
        }

        public Int32 RtpAudioPort
        {
            get;
            set;
        }        

        public String UserName
        {
            get;
            set;
        }

        public String Password
        {
            get;
            set;
        }

        public String SelectedSound
        {
            get;
            set;
        }

        /// <summary>
        /// Treats 0, the value of a new instance or of a field absent from the XML, as unset.
        /// Example: SipPort 0 gives 5060, and SipPort 5070 gives 5070.
        /// </summary>
        public int GetSipPort()
        {
            if (SipPort == 0)
                return DefaultSipPort;
            return SipPort;
        }

        public int GetHttpPort()
        {
            if (HttpPort == 0)
                return DefaultHttpPort;
            return HttpPort;
        }

        public int GetRtpVideoPort()
        {
            if (RtpVideoPort == 0)
                return DefaultRtpVideoPort;
            return RtpVideoPort;
        }

        public int GetRtpAudioPort()
        {
            if (RtpAudioPort == 0)
                return DefaultRtpAudioPort;
            return RtpAudioPort;
        }

        public int GetRtpEarlyMediaPort()
        {
            if (RtpEarlyMediaPort == 0)
                return DefaultRtpEarlyMediaPort;
            return RtpEarlyMediaPort;
        }

        /// <summary>
        /// Null or empty means no ringtone was saved, and the fixed fallback name is returned.
        /// </summary>
        public String GetSelectedSound()
        {
            if (string.IsNullOrEmpty(SelectedSound))
                return "Klingelton1";
            return SelectedSound;
        }

        /// <summary>
        /// Only host, user name and password must be non-empty; ports do not count, since 0 falls
        /// back to a default.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return !String.IsNullOrEmpty(HostName) &&
                    !String.IsNullOrEmpty(UserName) && 
                    !String.IsNullOrEmpty(Password);
            }
        }

        /// <summary>
        /// Throws if the file is missing or is not valid XML for this class; Run catches that and
        /// uses blank settings.
        /// </summary>
        public static Settings FromFile(String fileName)
        {
            using (var stream = System.IO.File.OpenRead(fileName))
            {
                // XmlSerializer relies on the public parameterless constructor and the public
                // read-write properties; the Get methods and read-only IsComplete are not written.
                var d = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                return (Settings) d.Deserialize(stream);
            }
        }

        public void ToFile(String fileName)
        {
            // FileMode.Create truncates an existing file, so the old content is fully replaced
            // rather than partly overwritten.
            using (var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                var d = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                d.Serialize(stream, this);
            }
        }
    }
}
