using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using Message = agsXMPP.protocol.client.Message;

namespace JabberClient
{
	/// <summary>
	/// The list that fills MainForm: one Buddy for each mutual buddy of the roster, kept current by
	/// roster pushes and presences, and the router of incoming messages to their chat windows.
	/// </summary>
	public class BuddyList : System.Windows.Forms.UserControl
	{
		public System.Windows.Forms.NotifyIcon notifyIcon;
		private ConnectionManager connManager;
		private Dictionary<string, Buddy> buddies = new Dictionary<string, Buddy>();

		public BuddyList()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The buddies, keyed by user name.
		/// </summary>
		public Dictionary<string, Buddy> Buddies
		{
			get { return buddies; }
		}

		/// <summary>
		/// Hooks the connection's roster, presence and message events, and logs in when asked.
		/// </summary>
		public void Connect(ConnectionManager manager, bool login)
		{
			connManager = manager;
			// The events come off the UI thread and are passed on with Invoke, which needs a handle.
			// Made now, an event that comes before the window is shown waits for the message loop.
			if (!IsHandleCreated)
			{
				CreateHandle();
			}

			connManager.Connection.OnRosterItem += new XmppClientConnection.RosterHandler(this.RosterItemReceived);
			connManager.Connection.OnPresence += new PresenceHandler(this.PresenceReceived);
			connManager.Connection.OnMessage += new MessageHandler(this.MessageReceived);

			if (login)
			{
				connManager.Login();
			}
		}

		/// <summary>
		/// Unhooks what Connect hooked and closes the chat windows, so that nothing calls into the
		/// list once it is disposed.
		/// </summary>
		public void Reset()
		{
			if (connManager != null)
			{
				connManager.Connection.OnRosterItem -= new XmppClientConnection.RosterHandler(this.RosterItemReceived);
				connManager.Connection.OnPresence -= new PresenceHandler(this.PresenceReceived);
				connManager.Connection.OnMessage -= new MessageHandler(this.MessageReceived);
			}

			foreach (Buddy buddy in buddies.Values)
			{
				buddy.Dispose();
			}
			buddies.Clear();
		}

		/// <summary>
		/// Stacks the visible buddies top to bottom.
		/// </summary>
		public void ReFlow()
		{
			this.PerformLayout();
		}

		private void RosterItemReceived(object sender, RosterItem item)
		{
			this.Invoke(new ThreadStart(delegate
			{
				Buddy buddy;
				buddies.TryGetValue(item.Jid.User, out buddy);
				// Only mutual buddies are listed; any other item loses its buddy and chat window.
				if (item.Subscription == SubscriptionType.both)
				{
					if (buddy == null)
					{
						buddy = new Buddy(connManager, item.Jid);
						buddies.Add(buddy.Username, buddy);
						this.Controls.Add(buddy);
					}
				}
				else if (buddy != null)
				{
					buddies.Remove(buddy.Username);
					buddy.Dispose();
				}
			}));
		}

		private void PresenceReceived(object sender, Presence pres)
		{
			this.Invoke(new ThreadStart(delegate
			{
				Buddy buddy;
				if (!buddies.TryGetValue(pres.From.User, out buddy))
				{
					return;
				}

				if (pres.Type == PresenceType.unavailable)
				{
					buddy.Status = Buddy.StatusType.Unavailable;
				}
				else if (pres.Type == PresenceType.available)
				{
					switch (pres.Show)
					{
						case ShowType.away:
							buddy.Status = Buddy.StatusType.Away;
							break;
						case ShowType.xa:
							buddy.Status = Buddy.StatusType.Idle;
							break;
						default:
							buddy.Status = Buddy.StatusType.Online;
							break;
					}
				}
			}));
		}

		private void MessageReceived(object sender, Message msg)
		{
			// Chat states come without a body and show nothing.
			if (msg.Body == null && msg.Type != MessageType.error)
			{
				return;
			}

			this.Invoke(new ThreadStart(delegate
			{
				Buddy buddy;
				if (!buddies.TryGetValue(msg.From.User, out buddy))
				{
					return;
				}

				ChatWindow chatWindow = buddy.ChatWindow;
				chatWindow.messageReceivedHandler(this, msg);
				if (!chatWindow.visible)
				{
					buddy.BackColor = JabberColors.BuddyListItemWithUnreadMessages;
					notifyIcon.ShowBalloonTip(5000, "JabberClient", "New message from " + buddy.Username, ToolTipIcon.Info);
				}
			}));
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			//
			// BuddyList
			//
			this.AutoScroll = true;
			this.BackColor = JabberColors.BuddyListItem;
			this.Name = "BuddyList";
			this.Size = new System.Drawing.Size(221, 280);
		}
		#endregion
	}
}
