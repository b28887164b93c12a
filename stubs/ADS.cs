// Stand-in for the ADS helper library, which no registry here serves, written from its callers in
// src/: RegConfig keeps settings in the current user's registry (under Mono, files below
// $HOME/.mono/registry), and FlowLayoutPanel stacks controls top to bottom with a scroll bar.
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ADS
{
	/// <summary>
	/// Values stored under HKEY_CURRENT_USER\keyPath.
	/// </summary>
	public class RegConfig
	{
		private RegistryKey key;

		public RegConfig(string keyPath, bool writable)
		{
			key = Registry.CurrentUser.CreateSubKey(keyPath, writable);
		}

		/// <summary>
		/// The stored value as it was saved, or null when there is none.
		/// </summary>
		public object Retrieve(string name)
		{
			return key.GetValue(name);
		}

		public void Save(string name, object value)
		{
			key.SetValue(name, value);
		}
	}

	/// <summary>
	/// A panel that stacks the controls given to Add top to bottom, ControlMargins pixels apart,
	/// with a VScrollBar at its right while they are taller than the panel.
	/// </summary>
	public class FlowLayoutPanel : System.Windows.Forms.Panel
	{
		private System.Windows.Forms.VScrollBar vScrollBar;
		private int controlMargins;
		private bool reflowing;

		public FlowLayoutPanel()
		{
			this.vScrollBar = new System.Windows.Forms.VScrollBar();
			this.vScrollBar.Dock = DockStyle.Right;
			this.vScrollBar.Visible = false;
			this.vScrollBar.ValueChanged += new EventHandler(this.ReFlow);
			this.Controls.Add(this.vScrollBar);
		}

		public System.Windows.Forms.VScrollBar VScrollBar
		{
			get { return vScrollBar; }
		}

		public int ControlMargins
		{
			get { return controlMargins; }
			set
			{
				controlMargins = value;
				ReFlow(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Adds the control below the others; the stack is laid out again now when reflow is set,
		/// and whenever the control changes size.
		/// </summary>
		public void Add(Control control, bool reflow)
		{
			control.Resize += new EventHandler(this.ReFlow);
			this.Controls.Add(control);
			if (reflow)
			{
				ReFlow(this, EventArgs.Empty);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			ReFlow(this, e);
		}

		private void ReFlow(object sender, EventArgs e)
		{
			if (reflowing)
			{
				return;
			}
			reflowing = true;
			// A second pass places the controls again once the new width has changed their heights.
			for (int pass = 0; pass < 2; pass++)
			{
				int height = 0;
				foreach (Control control in this.Controls)
				{
					if (control != vScrollBar)
					{
						height += control.Height + controlMargins;
					}
				}
				bool scroll = height > ClientSize.Height;
				vScrollBar.Maximum = Math.Max(0, height - 1);
				vScrollBar.LargeChange = Math.Max(1, ClientSize.Height);
				vScrollBar.Value = Math.Min(vScrollBar.Value, Math.Max(0, height - ClientSize.Height));
				vScrollBar.Visible = scroll;

				int top = scroll ? -vScrollBar.Value : 0;
				int width = ClientSize.Width - (scroll ? vScrollBar.Width : 0);
				foreach (Control control in this.Controls)
				{
					if (control != vScrollBar)
					{
						control.SetBounds(0, top, width, control.Height);
						top += control.Height + controlMargins;
					}
				}
			}
			reflowing = false;
		}
	}
}
