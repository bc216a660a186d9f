/*
 * Shows a grid of buttons, one per camera number, and raises OnCameraSelected with the number on
 * the button clicked. Each SetCameras call replaces the whole grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace sipwin
{
    public class CameraPage : Page
    {
        CTable _Table = null;

        public CameraPage()
        {
        }

        public event OnCameraSelectedDelegate OnCameraSelected;

        /// <summary>
        /// Fills five groups of three slots in list order, so at most 15 cameras get a button and
        /// the rest are ignored. Slots past the end of the list are passed to the table as null.
        /// </summary>
        public void SetCameras(List<int> cameras)
        {
            Queue<int> list = new Queue<int>(cameras);

            // The previous table is taken off the page and disposed before a new one is built.
            if (_Table != null)
            {
                Controls.Remove(_Table);
                _Table.Dispose();
            }

            _Table = new CTable(Orientation.Vertical);

            for (int i = 0; i < 5; i++)
            {
                List<Control> controlCol = new List<Control>();

                for (int j = 0; j < 3; j++)
                {
                    if (list.Count > 0)
                    {
                        Button button = new Button();
                        // Declared inside the loop, so each click handler captures its own camera
                        // number.
                        int current = list.Dequeue();
                        button.Text = LanteVio.Localisation.Language.Translate("Kamera ") + current;
                        button.Dock = DockStyle.Fill;
                        button.Click += delegate
                        {
                            if (OnCameraSelected != null)
                                OnCameraSelected(current);
                        };
                        controlCol.Add(button);
                    }
                    else
                    {
                        controlCol.Add(null);
                    }
                }

                _Table.AddControls(controlCol.ToArray());
            }

            Controls.Add(_Table);
        }

        public override void onPageActiveChanged(bool active)
        {
        }

        public delegate void OnCameraSelectedDelegate(int camera);
    }
}
