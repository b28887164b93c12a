/*
 * A roster contact drawn as a docked, clickable label whose text is the user part of its Jid
 * followed by its lowercased status. Clicking makes the contact's chat window on first use through
 * the ChatWindow property, shows and activates it, and recolours the label. Disposing the label
 * also disposes that window, if one was made.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using agsXMPP;

namespace JabberClient
{
	/// <summary>
	/// One roster contact in the BuddyList: shows its name and status, and opens (or brings back)
	/// its ChatWindow when clicked.
	/// </summary>
	public class Buddy : System.Windows.Forms.Label
	{
		public enum StatusType
		{
			Online,
			Away,
			Idle,
			Unavailable,
		}

		private ConnectionManager connManager;
		private Jid jid;
		private StatusType status;
		private ChatWindow chatWindow;

		public Buddy(ConnectionManager connManager, Jid jid)
		{
			this.connManager = connManager;
			this.jid = jid;
			InitializeComponent();
			// Set after InitializeComponent so that the label shows a name and status from the
			// start.
			Status = StatusType.Unavailable;
		}

		public Jid Jid
		{
			get { return jid; }
		}

		public string Username
		{
			get { return jid.User; }
		}

		public StatusType Status
		{
			get { return status; }
			set
			{
				status = value;
				// For bob@localhost with Away, the text reads "bob (away)".
				this.Text = Username + " (" + status.ToString().ToLower() + ")";
			}
		}

		/// <summary>
		/// The buddy's chat window, made on first use.
		/// </summary>
		public ChatWindow ChatWindow
		{
			get
			{
				if (chatWindow == null)
				{
					chatWindow = new ChatWindow(connManager, this);
				}
				return chatWindow;
			}
		}

		private void BuddyClick(object sender, EventArgs e)
		{
			ChatWindow.Show();
			ChatWindow.Activate();
			this.BackColor = JabberColors.BuddyListItemWithOpenWindow;
		}

		#region Windows Form Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && chatWindow != null)
			{
				chatWindow.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			//
			// Buddy
			//
			this.BackColor = JabberColors.BuddyListItem;
			this.Cursor = System.Windows.Forms.Cursors.Hand;
			this.Dock = System.Windows.Forms.DockStyle.Top;
			this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
			this.Name = "Buddy";
			this.Padding = new System.Windows.Forms.Padding(4, 0, 0, 0);
			this.Size = new System.Drawing.Size(221, 20);
			this.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.Click += new System.EventHandler(this.BuddyClick);
		}
		#endregion
	}
}
