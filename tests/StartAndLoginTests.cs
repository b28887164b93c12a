/*
 * Checks MainForm from start to exit against the local server. With no settings it reports that it
 * can't log in and offers Log In, Configure and Exit. With stored settings it logs in and docks at
 * the bottom-right of the working area. It reports a wrong password and an unreachable port, and
 * then returns the first menu item to Log In. It turns extended-away after the auto-away timeout
 * and comes back available on activity. The tray icon hides and shows the window, closing only
 * hides it, and the tray menu's Exit ends the message loop and logs out.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static JabberClient.Tests.Harness;

namespace JabberClient.Tests
{
	/// <summary>
	/// Start, log in, auto-away, tray and window.
	/// </summary>
	public class StartAndLoginTests
	{
		[Fact]
		public void StartSaysWhenSettingsAreIncompleteAndLogsInWhenTheyAreComplete()
		{
			// Removing all settings makes the start report incomplete configuration instead of
			// logging in.
			StoreSettings(null, null, 0);
			using (App app = new App(new MainForm()))
			{
				Assert.Contains("Configuration Data is incomplete, can't auto-login", Boxes);
				Assert.Equal(new[] { "Log In", "Configure", "Exit" }, app.Form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
			}

			string user = NewAccount("start");
			using (App app = StartMainForm(user))
			{
				// Right and Bottom match the working area, so the window sits in the screen's
				// bottom-right corner.
				Assert.Equal(Screen.PrimaryScreen.WorkingArea.Bottom, app.Form.Bottom);
				Assert.Equal(Screen.PrimaryScreen.WorkingArea.Width, app.Form.Right);
				Assert.True(app.Manager.Connection.Authenticated);
				// 300 is the auto-away timeout a fresh login uses.
				Assert.Equal(300, app.Manager.AutoAwayTimeout);
			}
		}

		[Fact]
		public void LoginReportsAWrongPasswordAndAServerThatIsNotThere()
		{
			string user = NewAccount("login");
			// A stored wrong password reaches the server and is refused there.
			StoreSettings(user, "wrong", Port);
			using (App app = new App(new MainForm()))
			{
				WaitFor(() => Boxes.Contains("Authentication Error:\nIncorrect username/password"), "the authentication error");
				// After a failed login the first menu item returns to Log In.
				WaitFor(() => MainMenu(app.Form, 0).Text == "Log In", "the menu back to Log In");
			}

			// A saved port other than 5222 is read back at the next start: nothing listens on this one.
			StoreSettings(user, "pw" + user, 5299);
			using (App app = new App(new MainForm()))
			{
				// Nothing listens on port 5299, so the connection fails with a socket error box.
				WaitFor(() => Boxes.Any(b => b.StartsWith("Unable to connect to Jabber server")), "the socket error");
				Assert.Equal("Log In", MainMenu(app.Form, 0).Text);
				// The Log In item stays usable, so the user can retry after the failure.
				Assert.True(MainMenu(app.Form, 0).Enabled);
			}
		}

		[Fact]
		public void AutoAwayTurnsIdleAndActivityBringsOnlineBack()
		{
			string user = NewAccount("away"), buddy = NewAccount("watcher");
			MakeBuddies(user, buddy);
			using (Peer watcher = new Peer(buddy))
			using (App app = StartMainForm(user))
			{
				// Each WaitForShow removes the presence it matched, so later waits only see newer
				// presences.
				watcher.WaitForShow(user, agsXMPP.protocol.client.ShowType.NONE);
				app.Manager.AutoAwayTimeout = 1;
				// Changing the timeout sends a plain available presence first; only after the idle
				// time does xa arrive.
				watcher.WaitForShow(user, agsXMPP.protocol.client.ShowType.NONE);
				watcher.WaitForShow(user, agsXMPP.protocol.client.ShowType.xa);

				// A resize counts as activity and sends the user back to plain available.
				Call(app.Form, "FormResize", app.Form, EventArgs.Empty);
				watcher.WaitForShow(user, agsXMPP.protocol.client.ShowType.NONE);
			}
		}

		[Fact]
		public void TrayAndWindowHideAndShowAndExitQuits()
		{
			string user = NewAccount("tray"), buddy = NewAccount("seer");
			MakeBuddies(user, buddy);
			using (Peer seer = new Peer(buddy))
			{
				// StartMainForm is not disposed here, because Exit must dispose the form itself.
				MainForm form = StartMainForm(user).Form;
				seer.WaitForShow(user, agsXMPP.protocol.client.ShowType.NONE);
				// Each click on the tray icon toggles the window: the first hides it, the second
				// shows it.
				Call(form, "NotifyIconClick", form, EventArgs.Empty);
				Assert.False(form.Visible);
				Call(form, "NotifyIconClick", form, EventArgs.Empty);
				Assert.True(form.Visible);
				// Closing the window only hides it and keeps it alive for the tray.
				form.Close();
				Assert.False(form.Visible);
				Assert.False(form.IsDisposed);

				// The tray menu's Exit ends the message loop that Program runs; the guard ends a loop that goes on.
				bool quit = true;
				// Exit presses the tray menu's first item 100 ms into the loop; the guard disposes
				// the form after 10 s if Exit did not end the loop.
				Timer exit = new Timer(), guard = new Timer();
				exit.Tick += delegate { exit.Dispose(); ((ContextMenu)Get(form, "notifyMenu")).MenuItems[0].PerformClick(); };
				guard.Tick += delegate { quit = false; form.Dispose(); };
				exit.Interval = 100;
				guard.Interval = 10000;
				exit.Start();
				guard.Start();
				Application.Run(form);
				guard.Dispose();
				Assert.True(quit, "the program did not quit");
				Assert.True(form.IsDisposed);
				// The buddy sees the user go unavailable, so Exit also logged out.
				seer.WaitForPresence(user, agsXMPP.protocol.client.PresenceType.unavailable);
			}
		}
	}
}
