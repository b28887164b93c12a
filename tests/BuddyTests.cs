/*
 * xUnit tests that run the client's main form against fresh accounts from NewAccount, with a Peer
 * playing the other user over its own connection. Each test first makes the users mutual buddies,
 * then waits for the buddy list to reach a given state before it acts. The tests check the list
 * and its statuses, search filtering, sending and showing chat messages and chat states, unread
 * marking and system notes. They read private fields and call private methods of the forms by name
 * to inspect and drive them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using Xunit;
using static JabberClient.Tests.Harness;
using Message = agsXMPP.protocol.client.Message;

namespace JabberClient.Tests
{
	/// <summary>
	/// The buddy list, finding a buddy, and chat.
	/// </summary>
	public class BuddyTests
	{
		private static Jid JidOf(string user)
		{
			// An empty resource makes ToString give the bare Jid, because ToString checks
			// IsNullOrEmpty.
			return new Jid(user, "localhost", "");
		}

		private static Buddy WaitForBuddy(App app, string user, Buddy.StatusType status)
		{
			// Both the key and the status are polled, because a buddy appears as Unavailable first
			// and only changes once a presence arrives.
			WaitFor(() => app.List.Buddies.ContainsKey(user) && app.List.Buddies[user].Status == status, user + " " + status);
			return app.List.Buddies[user];
		}

		/// <summary>
		/// The type, sender and text of each message that the chat window shows.
		/// </summary>
		private static List<string> Shown(ChatWindow window)
		{
			// chatText is a private field of the window, holding one ChatMessageControl per shown
			// message.
			Control chatText = (Control)Get(window, "chatText");
			return chatText.Controls.OfType<ChatMessageControl>()
				.Select(c => Get(c, "messageType") + " " + Get(c, "username") + ": " + Get(c, "message")).ToList();
		}

		private static void Send(Peer from, string to, string body, MessageType type)
		{
			// To the client's full Jid: the server drops an error sent to a bare one (RFC 6121, 8.5.2).
			Message msg = new Message(new Jid(to, "localhost", ".NET Jabber Client"));
			msg.Body = body;
			msg.Type = type;
			from.Connection.Send(msg);
		}

		[Fact]
		public void BuddyListShowsTheMutualBuddiesWithTheirStatus()
		{
			string user = NewAccount("list"), bob = NewAccount("bob"), carol = NewAccount("carol");
			MakeBuddies(user, bob);
			using (Peer me = new Peer(user))
			{
				// Carol is added only from this side, so her subscription stays none and she must
				// not be listed; the next assertion expects bob alone.
				me.Connection.RosterManager.AddRosterItem(JidOf(carol));
				me.WaitForRoster(carol, SubscriptionType.none);
			}

			using (App app = StartMainForm(user))
			{
				// Bob is not logged in yet, so his status is still the Unavailable set by the
				// Buddy constructor.
				Buddy buddy = WaitForBuddy(app, bob, Buddy.StatusType.Unavailable);
				Assert.Equal(new[] { bob }, app.List.Buddies.Keys);
				Assert.Equal(bob + " (unavailable)", buddy.Text);
				using (Peer peer = new Peer(bob))
				{
					WaitForBuddy(app, bob, Buddy.StatusType.Online);
					// The show values map as the buddy list maps them: away becomes Away and xa
					// becomes Idle.
					peer.Connection.Send(new Presence(ShowType.away, "Away"));
					WaitForBuddy(app, bob, Buddy.StatusType.Away);
					peer.Connection.Send(new Presence(ShowType.xa, "Idle"));
					WaitForBuddy(app, bob, Buddy.StatusType.Idle);
				}
				// When the peer's connection ends, its unavailable presence brings the buddy back
				// to Unavailable.
				WaitForBuddy(app, bob, Buddy.StatusType.Unavailable);

				using (Peer peer = new Peer(bob))
				{
					// When bob drops the user, the user's roster item loses subscription both, so
					// the list removes and disposes the buddy.
					peer.Connection.RosterManager.RemoveRosterItem(JidOf(user));
					WaitFor(() => app.List.Buddies.Count == 0 && buddy.IsDisposed, "the buddy to go");
				}
			}
		}

		[Fact]
		public void TypingFiltersTheBuddiesByNameUntilTheSearchExpires()
		{
			string user = NewAccount("find"), bob = NewAccount("bob"), carol = NewAccount("carol");
			MakeBuddies(user, bob);
			MakeBuddies(user, carol);
			using (App app = StartMainForm(user))
			{
				Buddy b = WaitForBuddy(app, bob, Buddy.StatusType.Unavailable), c = WaitForBuddy(app, carol, Buddy.StatusType.Unavailable);
				// Key presses go through the form's own OnKeyDown, as typing would.
				Action<Keys> key = k => Call(app.Form, "OnKeyDown", new KeyEventArgs(k));

				key(Keys.C);
				key(Keys.A);
				Assert.Equal("Find: CA", app.Form.Text);
				Assert.True(c.Visible);
				Assert.False(b.Visible);
				// Only carol is visible, so the list stacks her at the top.
				Assert.Equal(0, c.Top);
				key(Keys.Back);
				Assert.Equal("Find: C", app.Form.Text);
				key(Keys.Back);
				Assert.Equal(user, app.Form.Text);
				Assert.True(b.Visible && c.Visible);

				key(Keys.B);
				Assert.False(c.Visible);
				// After 1.5 seconds the search is still active; the next wait is for it to expire.
				Pump(1500);
				Assert.Equal("Find: B", app.Form.Text);
				WaitFor(() => app.Form.Text == user && c.Visible, "the search to expire");

				key(Keys.Escape);
				Assert.False(app.Form.Visible);
			}
		}

		[Fact]
		public void ChatSendsAndShowsMessagesAndChatStates()
		{
			string user = NewAccount("chat"), bob = NewAccount("bob");
			MakeBuddies(user, bob);
			using (Peer peer = new Peer(bob))
			using (App app = StartMainForm(user))
			{
				Buddy buddy = WaitForBuddy(app, bob, Buddy.StatusType.Online);
				Click(buddy);
				ChatWindow window = buddy.ChatWindow;
				Assert.True(window.Visible);
				Assert.Equal(JabberColors.BuddyListItemWithOpenWindow, buddy.BackColor);

				Control input = Find(window, "inputBox");
				input.Text = "h";
				// A single typed character sends a composing chat state with no body.
				peer.WaitForMessage(m => m.Body == null && m.HasTag("composing", false), "composing");
				input.Text = "hello " + bob;
				// Enter goes through ProcessDialogKey, which sends the text as a chat message.
				Call(window, "ProcessDialogKey", Keys.Enter);
				peer.WaitForMessage(m => m.Body == "hello " + bob && m.Type == MessageType.chat, "the message");
				// An active chat state follows the sent message.
				peer.WaitForMessage(m => m.HasTag("active", false), "active");
				Assert.Equal(new[] { "Outgoing " + user + ": hello " + bob }, Shown(window));

				Send(peer, user, "hi " + user, MessageType.chat);
				WaitFor(() => Shown(window).Count == 2, "the reply");
				Assert.Equal("Incoming " + bob + ": hi " + user, Shown(window)[1]);

				Control reply = ((Control)Get(window, "chatText")).Controls.OfType<ChatMessageControl>().Last();
				Call(reply, "OnCopyButtonClick", reply, EventArgs.Empty);
				Assert.Equal("hi " + user, Clipboard.GetText());

				// A new width draws the message again and releases the image drawn before.
				System.Drawing.Bitmap drawn = (System.Drawing.Bitmap)Get(reply, "rasterizedData");
				window.Width += 40;
				Assert.NotSame(drawn, Get(reply, "rasterizedData"));
				// A disposed Bitmap throws ArgumentException on Width, which proves the old image
				// was released.
				Assert.Throws<ArgumentException>(() => drawn.Width);

				Call(window, "OnKeyDown", new KeyEventArgs(Keys.Escape));
				// Escape in the chat window sends gone, hides the window and resets the buddy's
				// colour.
				peer.WaitForMessage(m => m.HasTag("gone", false), "gone");
				Assert.False(window.Visible);
				Assert.Equal(JabberColors.BuddyListItem, buddy.BackColor);
			}
		}

		[Fact]
		public void AMessageForAClosedChatWindowMarksTheBuddyUnreadAndAChatStateShowsNothing()
		{
			string user = NewAccount("unread"), bob = NewAccount("bob");
			MakeBuddies(user, bob);
			using (Peer peer = new Peer(bob))
			using (App app = StartMainForm(user))
			{
				Buddy buddy = WaitForBuddy(app, bob, Buddy.StatusType.Online);
				Message composing = new Message(JidOf(user));
				// This chat state has no body, so the buddy list drops it; only the later text
				// message must be shown.
				composing.Chatstate = agsXMPP.protocol.extensions.chatstates.Chatstate.composing;
				peer.Connection.Send(composing);
				Send(peer, user, "are you there?", MessageType.chat);

				// The window is hidden when the message arrives, so the buddy is marked unread
				// instead of the window opening.
				WaitFor(() => buddy.BackColor == JabberColors.BuddyListItemWithUnreadMessages, "the unread mark");
				Assert.False(buddy.ChatWindow.Visible);
				Assert.Equal(new[] { "Incoming " + bob + ": are you there?" }, Shown(buddy.ChatWindow));
			}
		}

		[Fact]
		public void ChatNotesAnOfflineBuddyAndAnErrorReplyAsSystemMessages()
		{
			string user = NewAccount("note"), bob = NewAccount("bob");
			MakeBuddies(user, bob);
			using (App app = StartMainForm(user))
			{
				Buddy buddy = WaitForBuddy(app, bob, Buddy.StatusType.Unavailable);
				Click(buddy);
				Find(buddy.ChatWindow, "inputBox").Text = "later";
				Click(Find(buddy.ChatWindow, "sendButton"));
				// Sending to an Unavailable buddy adds a system note after the outgoing message.
				Assert.Equal(new[] { "Outgoing " + user + ": later", "System : User appears to be offline.  Your message will be received next time the user signs on." }, Shown(buddy.ChatWindow));

				using (Peer peer = new Peer(bob))
				{
					// An error message passes the buddy list's filter and appears as a note that
					// the message was not received.
					Send(peer, user, "later", MessageType.error);
					WaitFor(() => Shown(buddy.ChatWindow).Count == 3, "the error reply");
					Assert.Equal("System : User appears to be offline.  Your message was not received.", Shown(buddy.ChatWindow)[2]);
				}
			}
		}
	}
}
