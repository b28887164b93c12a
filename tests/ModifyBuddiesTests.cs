/*
 * Checks ModifyBuddiesForm against real accounts on the local server. The first test lists a
 * mutual buddy, sends a request that appears as pending, removes a buddy and closes the connection
 * with Done. The second test has a second user's form ask for a subscription. The user's approval
 * dialog accepts it, which makes the two mutual buddies in both forms and in the main buddy list.
 * A later request from a third user is denied. Peers confirm each step from the other side by
 * waiting for the presence or roster change they receive.
 */
using System;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using Xunit;
using static JabberClient.Tests.Harness;

namespace JabberClient.Tests
{
	/// <summary>
	/// Modifying the buddy list and approving a buddy.
	/// </summary>
	public class ModifyBuddiesTests
	{
		private static ListBox List(Form form, string name)
		{
			return (ListBox)Find(form, name);
		}

		/// <summary>
		/// Fills the name box and presses Add, the same path a user takes to send a subscription
		/// request.
		/// </summary>
		private static void Request(ModifyBuddiesForm form, string user)
		{
			Find(form, "newBuddyTextBox").Text = user;
			((Button)Find(form, "addBuddyButton")).PerformClick();
		}

		[Fact]
		public void ModifyBuddiesListsRequestsRemovesAndClosesTheConnectionWhenDone()
		{
			// NewAccount gives each name a process id and counter suffix, so reruns never collide
			// with old accounts.
			string user = NewAccount("mod"), bob = NewAccount("bob"), dave = NewAccount("dave");
			// Making them buddies before login means bob is in the roster the form receives.
			MakeBuddies(user, bob);
			using (Peer peerBob = new Peer(bob))
			using (Peer peerDave = new Peer(dave))
			using (App app = StartMainForm(user))
			{
				// Opens the form through the Configure dialog's button after the administrator
				// password, and waits for that form's login.
				ModifyBuddiesForm form = OpenModifyBuddies(app.Manager);
				WaitFor(() => List(form, "buddylist").Items.Contains(bob), "the mutual buddy");

				Request(form, dave);
				// Dave's peer receiving the subscribe presence proves the request left the client.
				peerDave.WaitForPresence(user, PresenceType.subscribe);
				Assert.True(List(form, "pendingBuddies").Items.Contains(dave));
				Assert.Contains("Request sent", Boxes);
				// After a request the form shows "Request sent", lists the name as pending and
				// clears the name box.
				Assert.Equal("", Find(form, "newBuddyTextBox").Text);

				List(form, "buddylist").SelectedItem = bob;
				((Button)Find(form, "removeButton")).PerformClick();
				// Bob's roster item for the user drops to subscription none once removal takes
				// effect on the server.
				peerBob.WaitForRoster(user, SubscriptionType.none);
				WaitFor(() => !List(form, "buddylist").Items.Contains(bob), "the removed buddy to go");

				((Button)Find(form, "doneButton")).PerformClick();
				Assert.True(form.IsDisposed);
				// Done disposes the form and closes the connection it used, so the manager is no
				// longer authenticated.
				Assert.False(app.Manager.Connection.Authenticated);
			}
		}

		[Fact]
		public void AcceptingARequestMakesMutualBuddiesAndDenyingRefusesIt()
		{
			string user = NewAccount("approve"), asker = NewAccount("asker"), carol = NewAccount("carol");
			using (App app = StartMainForm(user))
			{
				ModifyBuddiesForm mine = OpenModifyBuddies(app.Manager);
				// The form's login sends no presence; the user is available again as MainForm makes it.
				app.Manager.SetPresenceStatus("Online");

				// The asker's manager is set up by hand, so no registry settings are involved on
				// that side.
				ConnectionManager theirs = new ConnectionManager();
				theirs.Connection.Username = asker;
				theirs.Connection.Password = "pw" + asker;
				theirs.Connection.Server = "localhost";
				theirs.Connection.Port = Port;
				ModifyBuddiesForm asking = new ModifyBuddiesForm(theirs);
				asking.Show();
				// Showing ModifyBuddiesForm starts its own login with the manager's connection.
				WaitFor(() => theirs.Connection.Authenticated, "the asker's login");
				Request(asking, user);

				WaitFor(() => Open<BuddyApprovalForm>() != null, "the approval dialog");
				BuddyApprovalForm approval = Open<BuddyApprovalForm>();
				// The approval dialog names the user who asked.
				Assert.Contains(asker, Find(approval, "requestLabel").Text);
				((Button)Find(approval, "acceptButton")).PerformClick();
				Assert.True(approval.IsDisposed);
				// The asker's form approves the "to" item by itself, and both become mutual buddies.
				WaitFor(() => List(mine, "buddylist").Items.Contains(asker) && List(asking, "buddylist").Items.Contains(user), "both lists");
				// The accepted buddy also reaches the main window's buddy list, keyed by user
				// name.
				WaitFor(() => app.List.Buddies.ContainsKey(asker), "the main buddy list");
				((Button)Find(asking, "doneButton")).PerformClick();

				using (Peer peer = new Peer(carol))
				{
					// Carol's peer subscribes directly, without a form, to trigger a second
					// approval dialog.
					peer.Connection.PresenceManager.Subscribe(new Jid(user, "localhost", ""));
					WaitFor(() => Open<BuddyApprovalForm>() != null, "the second approval dialog");
					((Button)Find(Open<BuddyApprovalForm>(), "denyButton")).PerformClick();
					// Deny answers with an unsubscribed presence, which carol's peer receives.
					peer.WaitForPresence(user, PresenceType.unsubscribed);
				}
				((Button)Find(mine, "doneButton")).PerformClick();
			}
		}
	}
}
