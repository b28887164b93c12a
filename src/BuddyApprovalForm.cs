/*
 * A small dialog without a control box that names the requesting user and answers that user's
 * subscription request through the connection's presence manager, closing itself after either
 * answer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using agsXMPP;

namespace JabberClient
{
	/// <summary>
	/// Asks whether a user who requested to be a buddy is accepted. Accept approves the request and
	/// asks back, so that both become mutual buddies; Deny refuses it.
	/// </summary>
	public class BuddyApprovalForm : System.Windows.Forms.Form
	{
		private ConnectionManager connManager;
		private Jid jid;
		private System.Windows.Forms.Label requestLabel;
		private System.Windows.Forms.Button acceptButton;
		private System.Windows.Forms.Button denyButton;

		public BuddyApprovalForm(ConnectionManager manager, Jid jid)
		{
			connManager = manager;
			this.jid = jid;
			InitializeComponent();
			requestLabel.Text = jid.User + " wants to be your buddy.";
		}

		private void AcceptButtonClick(object sender, EventArgs e)
		{
			// Approving lets the requester see this user's presence, and the Subscribe that
			// follows asks for the reverse, so both sides can reach subscription both, which the
			// buddy list needs before it shows a buddy.
			connManager.Connection.PresenceManager.ApproveSubscriptionRequest(jid);
			connManager.Connection.PresenceManager.Subscribe(jid);
			Close();
		}

		private void DenyButtonClick(object sender, EventArgs e)
		{
			connManager.Connection.PresenceManager.RefuseSubscriptionRequest(jid);
			Close();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.requestLabel = new System.Windows.Forms.Label();
			this.acceptButton = new System.Windows.Forms.Button();
			this.denyButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// requestLabel
			//
			this.requestLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
			this.requestLabel.Location = new System.Drawing.Point(12, 12);
			this.requestLabel.Name = "requestLabel";
			this.requestLabel.Size = new System.Drawing.Size(208, 40);
			this.requestLabel.TabIndex = 0;
			//
			// acceptButton
			//
			this.acceptButton.Location = new System.Drawing.Point(12, 60);
			this.acceptButton.Name = "acceptButton";
			this.acceptButton.Size = new System.Drawing.Size(100, 32);
			this.acceptButton.TabIndex = 1;
			this.acceptButton.Text = "Accept";
			this.acceptButton.Click += new System.EventHandler(this.AcceptButtonClick);
			//
			// denyButton
			//
			this.denyButton.Location = new System.Drawing.Point(120, 60);
			this.denyButton.Name = "denyButton";
			this.denyButton.Size = new System.Drawing.Size(100, 32);
			this.denyButton.TabIndex = 2;
			this.denyButton.Text = "Deny";
			this.denyButton.Click += new System.EventHandler(this.DenyButtonClick);
			//
			// BuddyApprovalForm
			//
			this.ClientSize = new System.Drawing.Size(232, 104);
			this.ControlBox = false;
			this.Controls.Add(this.requestLabel);
			this.Controls.Add(this.acceptButton);
			this.Controls.Add(this.denyButton);
			this.Name = "BuddyApprovalForm";
			this.Text = "Buddy Request";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
