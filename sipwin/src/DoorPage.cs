/*
 * Builds the door view: a screen picture taking 80 percent, beside a strip of four equal buttons,
 * all made by Resources. The screen and buttons are exposed as properties so other code can wire
 * their clicks and place video in the screen control. The page itself reacts to no events.
 */
using System;
using System.Windows.Forms;

namespace sipwin
{
    public class DoorPage : Page
    {
        private PictureBox _Screen;
        private CButton _Special;
        private CButton _Light;
        private CButton _Speak;
        private CButton _Door;
        
        public DoorPage(Orientation orientation)
        {
            _Screen = Resources.BuildScreen();
            _Special = Resources.BuildButtonSpecial();
            _Light = Resources.BuildButtonLight();
            _Speak = Resources.BuildButtonSpeak();
            _Door = Resources.BuildButtonDoor();
            // Only the speak button keeps a visible active or inactive look; the other three show
            // their pressed image only while held.
            _Speak.HasState = true;

            var panel = new CList(orientation);

            // The button strip runs across the page's main axis.
            var buttonPanel = new CList(
                orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal);
            buttonPanel.AddControls(_Special, _Speak, _Light, _Door);

            _Screen.Click += delegate(object sender, EventArgs e)
            {
            };

            panel.AddControls(80, _Screen);
            panel.AddControls(20, buttonPanel);

            Controls.Add(panel);
        }

        public Control VideoControl
        {
            get
            {
                return _Screen;
            }
        }

        public CButton SpeakButton
        {
            get
            {
                return _Speak;
            }
        }

        public CButton Light
        {
            get
            {
                return _Light;
            }
        }

        public CButton Special
        {
            get
            {
                return _Special;
            }
        }

        public CButton Door
        {
            get
            {
                return _Door;
            }
        }

        /// <summary>
        /// Showing or hiding this page needs no action.
        /// </summary>
        public override void onPageActiveChanged(bool active)
        {
        }
    }
}
