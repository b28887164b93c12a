namespace JabberClient
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using System.Threading;
	using System.Net.Sockets;

	using OpenNETCF.Windows.Forms;

	using agsXMPP;
	using agsXMPP.protocol.client;
	using agsXMPP.protocol.iq.roster;

	// ==============================================================================
	/// <summary>
	/// Summary description for ModifyBuddiesForm.
	/// </summary>
	public class ModifyBuddiesForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
	    ConnectionManager connManager;
	    private System.Windows.Forms.Label pendingBuddiesLabel;
	    private System.Windows.Forms.ListBox pendingBuddies;
	    private System.Windows.Forms.Button doneButton;
	    private System.Windows.Forms.Button addBuddyButton;
	    private System.Windows.Forms.Button removeButton;
	    private System.Windows.Forms.TextBox newBuddyTextBox;
	    private System.Windows.Forms.ListBox buddylist;

	    /// <summary>
	    /// Constructor.
	    /// </summary>
	    /// <param name="tConnManager">
	    /// A <see cref="ConnectionManager"/>
	    /// </param>
	    public ModifyBuddiesForm(ConnectionManager tConnManager)
	    {
		    // store the current connect manager so you can use its connection
			connManager = tConnManager;

			// initialize the forms controls
			InitializeComponent();
			
			// register some functions to be run when certain events are fired
			connManager.Connection.OnRosterItem += new XmppClientConnection.RosterHandler(AddRosterItem);
			// Both handlers must be removed again in DoneButtonClick, or the connection keeps
			// calling into this form after it has closed.
			connManager.Connection.OnPresence += new agsXMPP.protocol.client.PresenceHandler(AcceptSubscription);
			
			// in order to force a roster query, you have to logout and relogin
			if (connManager.Connection.Authenticated)
			    connManager.Connection.Close();
            // Gives the close time to finish before logging in again; the new login is what makes
            // the server send the roster and fire AddRosterItem for each entry.
            Thread.Sleep(500);
			connManager.Login();
		}
		
		/// <summary>
		/// Adds a roster item to the buddylist. Runs when a roster is received (when you initially log in)
		/// </summary>
		void AddRosterItem(object sender, agsXMPP.protocol.iq.roster.RosterItem item)
		{
		    // Roster events arrive off the UI thread, so every change to the list boxes is
		    // marshalled through Invoke onto the form's thread.
		    this.Invoke(new ThreadStart(
		        delegate
		        {
					// if removed, remove that buddy from the list
				    if(item.Subscription == SubscriptionType.remove)
				    {
				        // The list stores only the user part of the Jid, so removal and lookups
				        // compare against User and not the full Jid.
				        buddylist.Items.Remove(item.Jid.User);
				    }
					// if you have subscribed, automatically approve the subscription
				    else if(item.Subscription == SubscriptionType.to)
				    {
				        // A "to" item means we already receive their presence, so approving here
				        // brings the contact towards a mutual "both" subscription.
				        connManager.Connection.PresenceManager.ApproveSubscriptionRequest(item.Jid);
						
						// remove the buddy from the waiting pending buddy list if they were in it
				        if(pendingBuddies.Items.Contains(item.Jid.User))
				            pendingBuddies.Items.Remove(item.Jid.User);
				    }
					// add the mutually subscribed buddy to the buddylist
				    else if(item.Subscription == SubscriptionType.both)
				    {
				        // Guards against duplicates, since the same contact can be reported again
				        // on a later roster push.
				        if(!buddylist.Items.Contains(item.Jid.User))
				            buddylist.Items.Add(item.Jid.User);
				    }
				}
			));
		}
		
		/// <summary>
		/// Asks the user if they want to accept a subscripion request
		/// </summary>
		void AcceptSubscription(object sender, Presence pres)
		{
		    // only subscribe requests are handled
		    // if the partner is attempting to subscribe
		    if(pres.Type == PresenceType.subscribe)
		    {
		        // Only subscribe presences go to the UI thread; every other presence type is
		        // ignored here.
		        this.Invoke(new ThreadStart(
		            delegate
		            {
						// open a form that asks the user whether or not to accept the request
				        BuddyApprovalForm buddyBox = new BuddyApprovalForm(connManager, pres.From);
				        // Shown modeless so this handler returns at once; the approval form sends
				        // the answer itself through the shared connection manager.
				        buddyBox.Show();
						
						// remove the buddy from the waiting pending buddy list if they were in it
				        if(pendingBuddies.Items.Contains(pres.From.User))
				            pendingBuddies.Items.Remove(pres.From.User);
				    }
				));
		        }
		}
			
		/// <summary>
		/// Enables the remove button only when a buddy is selected
		/// </summary>
		void BuddylistSelectionChanged(object sender, EventArgs e)
		{
		    // SelectedIndex is -1 when nothing is selected.
		    removeButton.Enabled = buddylist.SelectedIndex != -1;
		}
		
		/// <summary>
		/// Removes the selected buddy from the buddylist
		/// </summary>
		void RemoveButtonClick(object sender, EventArgs e)
		{
		    this.Invoke(new ThreadStart(
		        delegate 
		        {
		            // SelectedItem is only non-null while the remove button is enabled, which
		            // BuddylistSelectionChanged keeps in step with the selection.
		            string user = buddylist.SelectedItem.ToString();
					// convert username to a jabber id
    				Jid id = new Jid(user, connManager.Connection.Server, "");
					// remove roster item
				    connManager.Connection.RosterManager.RemoveRosterItem(id);
					//remove presence item
				    connManager.Connection.PresenceManager.Unsubscribe(id);
		        }
			));
		}
		
		/// <summary>
        /// Enables the add button when you have entered text
		/// </summary>
		void NewBuddyTextBoxTextChanged(object sender, EventArgs e)
		{
		    // Empty text leaves the button disabled, so the click handler never builds a Jid from
		    // an empty user name.
		    addBuddyButton.Enabled = newBuddyTextBox.Text.Length > 0;
		}
		
		/// <summary>
		/// Sends a friend request to another user
		/// </summary>
		void AddBuddyButtonClick(object sender, EventArgs e)
		{
			// convert username to jabber id
		    Jid id = new Jid(newBuddyTextBox.Text, connManager.Connection.Server, "");
			
			// make sure you don't add them twice
			// this does NOT check the pending buddy list
		    if(!buddylist.Items.Contains(id.User))
		    {
			    // The roster entry is added before the subscription request is sent.
			    connManager.Connection.RosterManager.AddRosterItem(id);
			    connManager.Connection.PresenceManager.Subscribe(id);
			}
			
			// add pending buddy to list
		    pendingBuddies.Items.Add(id.User);
		    // Clearing the text fires TextChanged, which disables the add button again.
		    newBuddyTextBox.Text = "";
			MessageBox.Show("Request sent");
		}
		
		/// <summary>
		/// Closes down the form, brings you back to the main form
		/// </summary>
		void DoneButtonClick(object sender, EventArgs e)
		{
			// remove the event hooks
		    connManager.Connection.OnRosterItem -= new XmppClientConnection.RosterHandler(AddRosterItem);
		    // The delegates built here compare equal to the ones added in the constructor because
		    // they wrap the same method and instance, so removal works.
		    connManager.Connection.OnPresence -= new agsXMPP.protocol.client.PresenceHandler(AcceptSubscription);
			
			// close the connection
            connManager.Connection.Close();
			
			// close the form
            Close();
		}
		
		/// <summary>
        /// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		    this.buddylist = new System.Windows.Forms.ListBox();
		    this.newBuddyTextBox = new System.Windows.Forms.TextBox();
		    this.removeButton = new System.Windows.Forms.Button();
		    this.addBuddyButton = new System.Windows.Forms.Button();
		    this.doneButton = new System.Windows.Forms.Button();
		    this.pendingBuddies = new System.Windows.Forms.ListBox();
		    this.pendingBuddiesLabel = new System.Windows.Forms.Label();
		    this.SuspendLayout();
		    // 
		    // buddylist
		    // 
		    this.buddylist.Location = new System.Drawing.Point(12, 12);
		    this.buddylist.Name = "buddylist";
		    this.buddylist.Size = new System.Drawing.Size(138, 108);
		    this.buddylist.TabIndex = 0;
		    this.buddylist.SelectedIndexChanged += new System.EventHandler(this.BuddylistSelectionChanged);
		    // 
		    // newBuddyTextBox
		    // 
		    this.newBuddyTextBox.Location = new System.Drawing.Point(12, 137);
		    this.newBuddyTextBox.Name = "newBuddyTextBox";
		    this.newBuddyTextBox.Size = new System.Drawing.Size(138, 20);
		    this.newBuddyTextBox.TabIndex = 1;
		    this.newBuddyTextBox.TextChanged += new System.EventHandler(this.NewBuddyTextBoxTextChanged);
		    // 
		    // removeButton
		    // 
		    this.removeButton.Enabled = false;
		    this.removeButton.Location = new System.Drawing.Point(156, 12);
		    this.removeButton.Name = "removeButton";
		    this.removeButton.Size = new System.Drawing.Size(64, 108);
		    this.removeButton.TabIndex = 2;
		    this.removeButton.Text = "Remove Selected";
		    this.removeButton.Click += new System.EventHandler(this.RemoveButtonClick);
		    // 
		    // addBuddyButton
		    // 
		    this.addBuddyButton.Enabled = false;
		    this.addBuddyButton.Location = new System.Drawing.Point(156, 126);
		    this.addBuddyButton.Name = "addBuddyButton";
		    this.addBuddyButton.Size = new System.Drawing.Size(64, 41);
		    this.addBuddyButton.TabIndex = 3;
		    this.addBuddyButton.Text = "Request Buddy";
		    this.addBuddyButton.Click += new System.EventHandler(this.AddBuddyButtonClick);
		    // 
		    // doneButton
		    // 
		    this.doneButton.Location = new System.Drawing.Point(12, 241);
		    this.doneButton.Name = "doneButton";
		    this.doneButton.Size = new System.Drawing.Size(208, 40);
		    this.doneButton.TabIndex = 4;
		    this.doneButton.Text = "Done";
		    this.doneButton.Click += new System.EventHandler(this.DoneButtonClick);
		    // 
		    // pendingBuddies
		    // 
		    this.pendingBuddies.Location = new System.Drawing.Point(12, 192);
		    this.pendingBuddies.Name = "pendingBuddies";
		    this.pendingBuddies.Size = new System.Drawing.Size(138, 43);
		    this.pendingBuddies.TabIndex = 5;
		    // 
		    // pendingBuddiesLabel
		    // 
		    this.pendingBuddiesLabel.Location = new System.Drawing.Point(12, 174);
		    this.pendingBuddiesLabel.Name = "pendingBuddiesLabel";
		    this.pendingBuddiesLabel.Size = new System.Drawing.Size(100, 15);
		    this.pendingBuddiesLabel.TabIndex = 6;
		    this.pendingBuddiesLabel.Text = "Pending Buddies:";
		    // 
		    // ModifyBuddiesForm
		    // 
		    this.ClientSize = new System.Drawing.Size(232, 293);
		    this.ControlBox = false;
		    this.Controls.Add(this.pendingBuddiesLabel);
		    this.Controls.Add(this.pendingBuddies);
		    this.Controls.Add(this.doneButton);
		    this.Controls.Add(this.addBuddyButton);
		    this.Controls.Add(this.removeButton);
		    this.Controls.Add(this.newBuddyTextBox);
		    this.Controls.Add(this.buddylist);
		    this.Name = "ModifyBuddiesForm";
		    this.Text = "Modify Buddies";
		    this.ResumeLayout(false);

		}
		#endregion
	}
	
	// ==============================================================================
	class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			// Start-up opens MainForm; this form is only created later with an existing
			// ConnectionManager.
			Application.Run(new MainForm());
		}
	}
	
	public enum ChatMessageTypes
	{
		/// <summary>
		/// Explicit values start at 1, so a default 0 matches none of these types.
		/// </summary>
		Incoming = 1,
		Outgoing = 2,
		System = 3,
	}
}
