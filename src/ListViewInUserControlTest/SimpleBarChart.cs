/*
 * The control draws itself entirely in OnPaint. Each property setter stores its value and calls
 * Invalidate, so any change repaints the control. The styles set in the constructor make painting
 * double-buffered and repeat it on resize. OnPaint places the bar above a row of labels, fills it
 * up to CurrentValue, marks the limit and labels the scale, mapping each value to pixels through
 * ToX.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ListViewInUserControlTest
{
	/// <summary>
	/// A horizontal bar on a scale from MinScale to MaxScale, with Steps labelled divisions. The
	/// bar is filled up to CurrentValue in BarColor, UpperLimitValue is marked by a line, and the
	/// Banner text is written over the bar.
	/// </summary>
	public class SimpleBarChart : UserControl
	{
		private string _banner = string.Empty;
		private Color _barColor = Color.Green;
		private float _currentValue;
		private float _maxScale = 100F;
		private float _minScale;
		private float _upperLimitValue;
		private int _steps = 5;
		private string _unit = string.Empty;

		public SimpleBarChart()
		{
			// ResizeRedraw repaints the whole control on resize, which is needed because the
			// layout is computed from Width and Height.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		}

		public string Banner { get { return _banner; } set { _banner = value ?? string.Empty; Invalidate(); } }
		public Color BarColor { get { return _barColor; } set { _barColor = value; Invalidate(); } }
		public float CurrentValue { get { return _currentValue; } set { _currentValue = value; Invalidate(); } }
		public float MaxScale { get { return _maxScale; } set { _maxScale = value; Invalidate(); } }
		public float MinScale { get { return _minScale; } set { _minScale = value; Invalidate(); } }
		public float UpperLimitValue { get { return _upperLimitValue; } set { _upperLimitValue = value; Invalidate(); } }
		/// <summary>
		/// Kept at 1 or more because OnPaint divides by it.
		/// </summary>
		public int Steps { get { return _steps; } set { _steps = Math.Max(value, 1); Invalidate(); } }
		[DefaultValue("")]
		public string Unit { get { return _unit; } set { _unit = value ?? string.Empty; Invalidate(); } }

		/// <summary>The x position of a value on the scale, clamped to the bar area.</summary>
		private float ToX(float value, RectangleF bar)
		{
			float span = _maxScale - _minScale;
			// A zero or negative span maps every value to the left edge instead of dividing by
			// zero. Example: scale 0..100 and bar Left 4, Width 91; value 50 gives 4 + 45.5 =
			// 49.5, and value 150 clamps to 95.
			float fraction = span > 0 ? (value - _minScale) / span : 0;
			return bar.Left + bar.Width * Math.Max(0, Math.Min(fraction, 1));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			float labelHeight = Font.GetHeight(g);
			// Leaves room below the bar for ticks and labels (label height plus 8 pixels) but
			// keeps the bar at least 4 pixels tall.
			RectangleF bar = new RectangleF(4, 2, Width - 9, Math.Max(Height - labelHeight - 8, 4));

			g.FillRectangle(SystemBrushes.Window, bar);
			using (Brush fill = new SolidBrush(_barColor))
				g.FillRectangle(fill, bar.Left, bar.Top, ToX(_currentValue, bar) - bar.Left, bar.Height);
			g.DrawRectangle(SystemPens.ControlDark, bar.Left, bar.Top, bar.Width, bar.Height);

			using (Pen limit = new Pen(Color.Red, 2))
			{
				float x = ToX(_upperLimitValue, bar);
				g.DrawLine(limit, x, bar.Top, x, bar.Bottom);
			}

			for (int i = 0; i <= _steps; i++)
			{
				// Example: MinScale 0, MaxScale 100, Steps 5 gives labels 0, 20, 40, 60, 80, 100;
				// only the last one gets Unit appended.
				float value = _minScale + (_maxScale - _minScale) * i / _steps;
				float x = ToX(value, bar);
				g.DrawLine(SystemPens.ControlDark, x, bar.Bottom, x, bar.Bottom + 3);
				string label = value.ToString("0") + (i == _steps ? _unit : string.Empty);
				SizeF size = g.MeasureString(label, Font);
				// Clamps the centred label so that the first and last labels stay inside the
				// control.
				float left = Math.Max(0, Math.Min(x - size.Width / 2, Width - size.Width));
				g.DrawString(label, Font, SystemBrushes.ControlText, left, bar.Bottom + 4);
			}

			if (_banner.Length > 0)
			{
				StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				g.DrawString(_banner, Font, Brushes.Black, bar, center);
			}
		}
	}
}
