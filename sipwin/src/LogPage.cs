/*
 * A page holding one multiline, vertically scrolling text box that fills it, to which text is
 * appended from any thread.
 */
using System.Windows.Forms;

namespace sipwin
{
    public class LogPage : Page
    {
        public delegate void AddMessageDelegate(string message);
        TextBox _Text;

        #region Constructor
        public LogPage()
        {
            _Text = new TextBox();
            _Text.Multiline = true;
            _Text.Dock = DockStyle.Fill;
            _Text.ScrollBars = ScrollBars.Vertical;
            this.Controls.Add(_Text);
        }
        #endregion

        #region Log Members
        /// <summary>
        /// Off the UI thread it re-queues itself on the text box's thread with BeginInvoke and
        /// returns at once, so the text is appended later, in posting order.
        /// </summary>
        public void AddMessage(string message)
        {
            if (_Text.InvokeRequired)
			{
				_Text.BeginInvoke(new AddMessageDelegate(AddMessage), new object[] { message });
			}
			else
			{
				_Text.AppendText(message);
			}
		}
		#endregion

		#region GuiMenu Members
		public override void onPageActiveChanged(bool active)
		{
		}
		#endregion
    }
}
