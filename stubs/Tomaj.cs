// Stand-in for Tomaj's PictureButton, which no registry here serves, written from its callers in
// src/: a button drawn from two images, with its text over them.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Tomaj
{
	/// <summary>
	/// Draws ImageUp, or ImageDown while the mouse is pressed on it, with Text over the image;
	/// greyed while disabled.
	/// </summary>
	public class PictureButton : System.Windows.Forms.Control
	{
		private Image imageUp;
		private Image imageDown;
		private bool pressed;

		public PictureButton()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
		}

		public Image ImageUp
		{
			get { return imageUp; }
			set
			{
				imageUp = value;
				Invalidate();
			}
		}

		public Image ImageDown
		{
			get { return imageDown; }
			set
			{
				imageDown = value;
				Invalidate();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			pressed = true;
			Invalidate();
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			pressed = false;
			Invalidate();
			base.OnMouseUp(e);
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			Invalidate();
			base.OnEnabledChanged(e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			Invalidate();
			base.OnTextChanged(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Image image = pressed && imageDown != null ? imageDown : imageUp;
			if (image != null && Enabled)
			{
				e.Graphics.DrawImage(image, ClientRectangle);
			}
			else if (image != null)
			{
				ControlPaint.DrawImageDisabled(e.Graphics, image, 0, 0, BackColor);
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			base.OnPaint(e);
		}
	}
}
