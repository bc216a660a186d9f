/*
 * A picture box whose drawing quality can be set. Its four properties are copied onto the paint
 * Graphics before the base class draws, so scaled images use the chosen smoothing, compositing,
 * interpolation and pixel offset.
 */
using System.Windows.Forms;

namespace sipwin
{
	/// <summary>InterpolationPictureBox Control</summary>
	public class InterpolationPictureBox :PictureBox
	{
		///<summary>SmoothingMode</summary>
		public System.Drawing.Drawing2D.SmoothingMode SmoothingMode
		{
			get;
			set;
		}
		///<summary>CompositingQuality</summary>
		public System.Drawing.Drawing2D.CompositingQuality CompositingQuality
		{
			get;
			set;
		}
		///<summary>PixelOffsetMode</summary>
		public System.Drawing.Drawing2D.PixelOffsetMode PixelOffsetMode
		{
			get;
			set;
		}
		///<summary>InterpolationMode</summary>
		public System.Drawing.Drawing2D.InterpolationMode InterpolationMode
		{
			get;
			set;
		}
		/// <summary>Paint</summary>
		/// <param name="e">event args</param>
		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode=SmoothingMode;
			e.Graphics.CompositingQuality=CompositingQuality;
			e.Graphics.InterpolationMode=InterpolationMode;
			e.Graphics.PixelOffsetMode=PixelOffsetMode;
			// Must come after the settings above, because the base paint does the actual drawing
			// with this Graphics.
			base.OnPaint(e);
		}
	}
}
