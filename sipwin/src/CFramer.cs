using System.Windows.Forms;

namespace sipwin
{
	/// <summary>Frame class</summary>
	public static class CFramer
	{
		/// <summary>Frame control</summary>
		/// <param name="c">control</param>
		/// <param name="left">left percent width</param>
		/// <param name="right">right percent width</param>
		/// <param name="top">top percent height</param>
		/// <param name="bottom">bottom percent height</param>
		/// <returns>framed control</returns>
		public static Control CreateFramed(Control c,int left,int right,int top,int bottom)
		{
			// Three by three grid with the control in the centre cell; e.g. left 10, right 0 gives
			// columns 10, 90, 0 percent. Margins summing over 100 give a negative middle size.
			return new TableLayoutPanel()
			{
				Dock=DockStyle.Fill,
				ColumnStyles={new ColumnStyle(SizeType.Percent,left),new ColumnStyle(SizeType.Percent,100-left-right),new ColumnStyle(SizeType.Percent,right),},
				RowStyles={new RowStyle(SizeType.Percent,top),new RowStyle(SizeType.Percent,100-top-bottom),new RowStyle(SizeType.Percent,bottom),},
				Controls={{c,1,1},},
			};
		}
	}
}
