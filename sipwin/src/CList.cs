/*
 * Lays out child controls in a single line, one cell per control, by growing an inner table panel
 * by one column or one row for each control. Each new cell gets a percent size. The percents are
 * weighed against each other, so equal values split the space evenly.
 */
using System.Windows.Forms;

namespace sipwin
{
    public class CList : Control
    {
        private TableLayoutPanel _Panel;
        private Orientation _Orientation;

        public CList(Orientation orientation)
        {
            Dock = DockStyle.Fill;
            _Orientation = orientation;
            _Panel = new TableLayoutPanel();
            _Panel.Dock = DockStyle.Fill;
            Controls.Add(_Panel);
        }

        public void AddControls(params Control [] controls)
        {
            // The 50 only matters relative to the other cells; four controls added at 50 each get
            // a quarter of the space.
            AddControls(50, controls);
        }

        public void AddControls(float percent, params Control[] controls)
        {
            if (_Orientation == Orientation.Horizontal)
            {
                foreach (var control in controls)
                {
                    // The count is raised before the add, so ColumnCount - 1 is the new column's
                    // index.
                    _Panel.ColumnCount++;
                    _Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percent));
                    _Panel.Controls.Add(control, _Panel.ColumnCount - 1, 0);
                }
            }
            else
            {
                foreach (var control in controls)
                {
                    _Panel.RowCount++;
                    _Panel.RowStyles.Add(new RowStyle(SizeType.Percent, percent));
                    _Panel.Controls.Add(control, 0, _Panel.RowCount - 1);
                }
            }
        }
    }
}
