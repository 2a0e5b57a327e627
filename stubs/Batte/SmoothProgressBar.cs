// Stand-in for Batte.Utilities.Controls.SmoothProgressBar, which no package registry serves: a control that
// paints the filled part of its range in BarColor, with the members src/Form1.cs sets.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Batte.Utilities.Controls
{
	public class SmoothProgressBar : Control
	{
		private int minimum = 0;
		private int maximum = 100;
		private int current = 0;
		private Color barColor = Color.Blue;
		private BorderStyle border = BorderStyle.Fixed3D;

		public SmoothProgressBar()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		}

		public int Minimum
		{
			get { return minimum; }
			set { minimum = value; Invalidate(); }
		}

		public int Maximum
		{
			get { return maximum; }
			set { maximum = value; Invalidate(); }
		}

		public int Value
		{
			get { return current; }
			set { current = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
		}

		public int Step { get; set; }

		public Color BarColor
		{
			get { return barColor; }
			set { barColor = value; Invalidate(); }
		}

		public BorderStyle Border
		{
			get { return border; }
			set { border = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int range = maximum - minimum;
			int width = range > 0 ? ClientSize.Width * (current - minimum) / range : 0;
			using(Brush brush = new SolidBrush(barColor)) {
				e.Graphics.FillRectangle(brush, 0, 0, width, ClientSize.Height);
			}
			if(border == BorderStyle.FixedSingle) {
				ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ForeColor, ButtonBorderStyle.Solid);
			} else if(border == BorderStyle.Fixed3D) {
				ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Sunken);
			}
		}
	}
}
