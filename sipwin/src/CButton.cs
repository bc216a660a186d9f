/*
 * Draws a clickable image button that picks one of up to five pictures from three flags: disabled,
 * pressed and active. Mouse events from an inner picture box go to OnMouseAction. OnMouseAction
 * updates the pressed and active flags, raises the click event on release, then calls
 * UpdatePicture. The public flag setters also call UpdatePicture, which re-posts itself to the UI
 * thread when needed; only the picture assignment is marshaled, not the flag writes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace sipwin
{
    public class CButton : Control
    {
        public delegate void OnClickDelegate();

        /// <summary>
        /// Used to re-post UpdatePicture onto the control's UI thread with BeginInvoke.
        /// </summary>
        private delegate void UpdatePictureDelegate();
        
        private PictureBox _PictureBox;
        /// <summary>
        /// Flips on each completed click, and also on each setter call; for stateful buttons it
        /// chooses between the active and inactive image sets.
        /// </summary>
        private bool _IsActive;
        /// <summary>
        /// True from mouse down until mouse up or mouse leave.
        /// </summary>
        private bool _IsDown;
        private bool _IsDiabled;
        /// <summary>
        /// When false, the active flag plays no part in the picture: the button shows the
        /// active-down image while pressed and the inactive-up image otherwise.
        /// </summary>
        private bool _HasState;
        private Image _ActiveUp;
        private Image _ActiveDown;
        private Image _InactiveUp;
        private Image _InactiveDown;
        private Image _Disabled;
        private event OnClickDelegate _OnButtonClick;

        public event OnClickDelegate OnButtonClick
        {
            add { _OnButtonClick += value; }
            remove { _OnButtonClick -= value; }
        }

        private CButton(Image activeUp, Image activeDown)
            : this(activeUp, activeDown, null, null)
        {
        }

        /// <summary>
        /// With no disabled image, setting IsDisabled shows no picture, because UpdatePicture then
        /// assigns null.
        /// </summary>
        public CButton(Image activeUp, Image activeDown, Image inactiveUp, Image inactiveDown)
            : this(activeUp, activeDown, inactiveUp, inactiveDown, null)
        {
        }

        public CButton(Image activeUp, Image activeDown, Image inactiveUp, Image inactiveDown, Image disabled)
        {
            Dock = DockStyle.Fill;
            _IsActive = true;
            _IsDown = false;
            _ActiveUp = activeUp;
            _ActiveDown = activeDown;
            _InactiveUp = inactiveUp;
            _InactiveDown = inactiveDown;
            _Disabled = disabled;
            // High-quality smoothing and interpolation settings are applied because the images are
            // scaled with Zoom.
            _PictureBox = new InterpolationPictureBox()
            {
                SmoothingMode = SmoothingMode.HighQuality,
                CompositingQuality = CompositingQuality.HighQuality,
                InterpolationMode = InterpolationMode.High,
                PixelOffsetMode = PixelOffsetMode.HighQuality                
            };
            _PictureBox.Dock = DockStyle.Fill;
            // The inner picture box covers the whole control, so its mouse events stand in for the
            // control's own.
            _PictureBox.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                OnMouseAction(false, true);
            };
            _PictureBox.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                OnMouseAction(false, false);
            };
            // Leaving clears the pressed state without toggling or clicking, so dragging off the
            // button cancels the press.
            _PictureBox.MouseLeave += delegate(object sender, EventArgs e)
            {
                OnMouseAction(true, false);
            };            
            // Shows the starting picture; with HasState still false and the button not pressed,
            // that is the inactive-up image.
            UpdatePicture();
            _PictureBox.SizeMode = PictureBoxSizeMode.Zoom;

            Controls.Add(_PictureBox);
        }

        public bool IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                _IsActive = value;
                UpdatePicture();
            }
        }

        public bool IsDisabled
        {
            get
            {
                return _IsDiabled;
            }
            set
            {
                _IsDiabled = value;
                UpdatePicture();
            }
        }

        public bool HasState
        {
            get
            {
                return _HasState;
            }
            set
            {
                _HasState = value;
                UpdatePicture();
            }
        }

        /// <summary>
        /// Picks the image by priority: disabled first, then the pressed and active combination for
        /// stateful buttons, falling back to an active image when the matching inactive one is
        /// null. Example: HasState true, active false, pressed, _InactiveDown null gives
        /// _ActiveDown.
        /// </summary>
        private void UpdatePicture()
        {
            // Off the UI thread the call is queued with BeginInvoke and returns at once, so the
            // picture changes a little later.
            if (InvokeRequired)
                BeginInvoke(new UpdatePictureDelegate(UpdatePicture));
            else
            {
                Image image = null;
                if (_IsDiabled)
                    image = _Disabled;
                else if (_HasState)
                {
                    if (_IsDown)
                    {
                        if (!_IsActive && _InactiveDown != null)
                            image = _InactiveDown;
                        else
                            image = _ActiveDown;
                    }
                    else if (!_IsActive && _InactiveUp != null)
                        image = _InactiveUp;
                    else
                        image = _ActiveUp;
                }
                else
                    image = _IsDown ? _ActiveDown : _InactiveUp;
                _PictureBox.Image = image;
            }
        }            

        /// <summary>
        /// leaved is true for mouse leave and down is true for mouse down. A release (both false)
        /// toggles active before firing the click, so handlers already see the new IsActive.
        /// </summary>
        private void OnMouseAction(bool leaved, bool down)
        {
            // A disabled button ignores every mouse event, including release, so no click fires.
            if (!_IsDiabled)
            {
                _IsDown = down;
                if (!leaved && !down)
                    _IsActive = !_IsActive;
                if (!leaved && !down && _OnButtonClick != null)
                    _OnButtonClick();                
                UpdatePicture();
            }
        }
    }
}
