/*
 * Checks the Configure dialog end to end, starting with no stored settings. The dialog's fields
 * and Save button stay locked until the administrator password matches. Save refuses a port that
 * is not a number. A valid Save writes the settings to the JabberClient registry key and logs in
 * again with a new buddy list. A fresh ConnectionManager then reads the same values back. Cancel
 * leaves the stored settings and the connection alone, and the dialog's first menu item ends it
 * with Abort.
 */
using System;
using System.Windows.Forms;
using Xunit;
using static JabberClient.Tests.Harness;

namespace JabberClient.Tests
{
	/// <summary>
	/// The Configure dialog.
	/// </summary>
	public class ConfigureTests
	{
		[Fact]
		public void ConfigureGatesOnTheAdminPasswordAndSaveStoresTheSettingsAndLogsInAgain()
		{
			string user = NewAccount("conf");
			// Deleting the key leaves no administrator password, so opening the dialog first sets
			// the default one.
			StoreSettings(null, null, 0);
			using (App app = new App(new MainForm()))
			{
				BuddyList before = app.List;
				Drive<ConfigureForm>(() => Call(app.Form, "OnConfigureMenuClick", app.Form, EventArgs.Empty), form =>
				{
					// The harness closes each message box as it appears and records its text,
					// which is why the dialog keeps running here.
					Assert.Contains("The default password (jabberpass) has been set", Boxes);
					Control fields = Find(form, "grpControls"), save = Find(form, "btnSaveSettings");
					Find(form, "adminPasswordTextBox").Text = "jabberpas";
					// A password one character short of the default keeps the controls hidden and
					// Save disabled.
					Assert.False(fields.Visible || save.Enabled);
					Find(form, "adminPasswordTextBox").Text = "jabberpass";
					Assert.True(fields.Visible && save.Enabled);

					Find(form, "txtDomain").Text = "localhost";
					// With no server stored, typing the domain fills the server field.
					Assert.Equal("localhost", Find(form, "txtServer").Text);
					Find(form, "txtUsername").Text = user;
					Find(form, "passwordTextBox").Text = "pw" + user;
					// A port that isn't a number is refused with a box, and nothing is stored.
					Find(form, "txtPort").Text = "port";
					((Button)save).PerformClick();
					Assert.Contains("Invalid Port (Input string was not in a correct format.)", Boxes);
					Assert.True(form.Visible);
					// The refused Save wrote nothing, so the username is still absent from the
					// registry.
					Assert.Null(new ADS.RegConfig(@"SOFTWARE\JabberClient", true).Retrieve("username"));
					Find(form, "txtPort").Text = "5222";
					((Button)save).PerformClick();
				});
				// A successful Save logs in with the new settings, and the first main menu item
				// then reads Connected.
				WaitFor(() => MainMenu(app.Form, 0).Text == "Connected", "the login with the saved settings");
				// The login replaces the buddy list: the old one is disposed and the new one is
				// placed on the main form.
				Assert.True(before.IsDisposed);
				Assert.Same(app.Form, app.List.Parent);

				// A separate manager reloads from the registry, which shows the port was stored as
				// the number 5222.
				ConnectionManager restarted = new ConnectionManager();
				Assert.True(restarted.LoadConfiguration());
				Assert.Equal(new object[] { user, "pw" + user, "localhost", "localhost", 5222 },
					new object[] { restarted.Username, restarted.Password, restarted.Domain, restarted.Server, restarted.Port });

				// Cancel changes nothing; a stored server is no longer filled from the domain.
				Drive<ConfigureForm>(() => Call(app.Form, "OnConfigureMenuClick", app.Form, EventArgs.Empty), form =>
				{
					Find(form, "adminPasswordTextBox").Text = "jabberpass";
					Find(form, "txtDomain").Text = "elsewhere";
					// Once a server is stored, a new domain no longer overwrites it.
					Assert.Equal("localhost", Find(form, "txtServer").Text);
					Find(form, "txtUsername").Text = "someone";
					((Button)Find(form, "btnCancel")).PerformClick();
				});
				// Cancel saved none of the edits, so the registry still holds the first user, not
				// "someone".
				Assert.Equal(user, new ADS.RegConfig(@"SOFTWARE\JabberClient", true).Retrieve("username"));
				Assert.Equal("Connected", MainMenu(app.Form, 0).Text);

				using (ConfigureForm form = new ConfigureForm(app.Manager))
				{
					DialogResult result = DialogResult.None;
					// ShowDialog blocks until the dialog closes, so Drive presses the dialog's
					// first menu item from a timer while it is open.
					Drive<ConfigureForm>(() => result = form.ShowDialog(), dialog => dialog.Menu.MenuItems[0].PerformClick());
					Assert.Equal(DialogResult.Abort, result);
				}
			}
		}
	}
}
