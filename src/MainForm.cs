/*
 * Main window that creates the ConnectionManager, loads its saved configuration, attaches error
 * and login callbacks, and logs in at start when loading succeeded. Saving settings in
 * ConfigureForm closes the connection, rebuilds the buddy list control and starts login again. The
 * named connection handlers re-invoke themselves on the UI thread before touching menus. Closing
 * or minimising only hides the window to the tray, Exit is the one path that calls
 * Application.Exit, and typed letters or digits filter the buddy list until two seconds pass
 * without a key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using agsXMPP;


namespace JabberClient
{
	public class MainForm : System.Windows.Forms.Form
	{
		private JabberClient.BuddyList buddyList;
		private System.Windows.Forms.Timer buddySearchTimer;
		/// <summary>
		/// Upper case, because it is built from KeyValue, which for letter keys is the upper-case
		/// code.
		/// </summary>
		private string buddySearchString="";
        private ConnectionManager connManager;

		#region Windows Form core functions / Constructor
        // Components
        private System.ComponentModel.ComponentResourceManager mainFormResources;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem exitMenu;
        private System.Windows.Forms.MenuItem configureMenu;
        private System.Windows.Forms.MenuItem loginMenu;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenu notifyMenu;
        private System.Windows.Forms.MenuItem notifyExitMenuItem;
        private System.ComponentModel.IContainer components = null;


        // Main constructor

        public MainForm()
        {
            // Initialize core Windows.Forms
            InitializeComponent();

            // Create a new object to manage our connection information
            connManager = new ConnectionManager();

            bool configLoaded = connManager.LoadConfiguration();

            // Setup connection event callbacks
            connManager.Connection.OnError += new agsXMPP.ErrorHandler(this.OnError);
            // OnAuthError gets this handler and AuthError, and OnSocketError gets OnError and
            // SocketError, so each such failure shows two message boxes.
            connManager.Connection.OnAuthError += new XmppElementHandler(delegate (object sender, agsXMPP.Xml.Dom.Element e)
            {
				MessageBox.Show(e.ToString());
            });
            connManager.Connection.OnRegisterError += new XmppElementHandler(delegate(object sender, agsXMPP.Xml.Dom.Element e)
            {
				MessageBox.Show(e.ToString());
            });
			connManager.Connection.OnSocketError += new agsXMPP.ErrorHandler(this.OnError);
            connManager.Connection.OnAuthError += new XmppElementHandler(this.AuthError);
            connManager.Connection.OnSocketError += new agsXMPP.ErrorHandler(this.SocketError);

            // If config has been loaded, connect using that information
            // otherwise it is not filled out, so report that
            if (configLoaded)
            {
				// The dialog is never shown, so only its constructor runs, filling its boxes and
				// calling CheckPassword. Login starts before the buddy list exists.
				ConfigureForm configureForm = new ConfigureForm(connManager);
				LoginMenuClick(new object(), null);
				configureForm.Dispose();
            }
            else
            {
				MessageBox.Show("Configuration Data is incomplete, can't auto-login");
            }

            // Build the current UI

			CreateBuddyList();

			buddySearchTimer = new System.Windows.Forms.Timer();
            buddySearchTimer.Interval = 2000;
            // Trace: the filter empties and the simulated Back finds nothing to trim, so
            // FormKeyDown restores the username title, shows every buddy (any key contains the
            // empty string) and restarts this timer. The disable must come after that call or the
            // timer keeps firing.
            buddySearchTimer.Tick += new EventHandler(delegate(object o, EventArgs e)
            {
                this.Text = "EXPIRED";
                buddySearchString = "";
                FormKeyDown(null, new KeyEventArgs(Keys.Back));
                buddySearchTimer.Enabled = false;
            });
		}

		private void OnMainFormLoad(object sender, System.EventArgs e)
		{
			// Places the window in the working area's bottom-right corner; a bottom edge of 600
			// and a height of 300 gives a Top of 300.
			this.Top = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;
			this.Left = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Right - this.Width;
		}
        #endregion


        #region iPAQ Form handler routines
        /// <summary>
        /// Off the UI thread the call is re-posted through Invoke and this pass returns. The UI
        /// pass re-enables the login menu for a new attempt.
        /// </summary>
        private void OnError(object sender, Exception e)
        {
			if (this.InvokeRequired)
			{
				this.Invoke(new System.Threading.ThreadStart(delegate()
				{
					this.OnError(sender, e);
				}));
                return;
			}

			loginMenu.Text = "Log In";
			loginMenu.Enabled = true;
			MessageBox.Show("General Connection Error:\n\n" + e.ToString());
        }


		private void LoginMenuClick(object sender, System.EventArgs e)
		{
			try
			{
				loginMenu.Text = "Connecting...";
				loginMenu.Enabled = false;
				// The handler of an earlier attempt that never logged in is removed first, so that
				// only one is attached.
				connManager.Connection.OnLogin -= new ObjectHandler(this.OnLoginCallback);
				connManager.Connection.OnLogin += new ObjectHandler(this.OnLoginCallback);
				// Exceptions thrown synchronously by Login go to SocketError. The constructor
				// passes a null EventArgs, which is never read.
				connManager.Login();
			}
			catch (Exception ex)
			{
				SocketError(this, ex);
			}
		}

		private void OnLoginCallback(object sender)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new System.Threading.ThreadStart(delegate()
				{
					this.OnLoginCallback(sender);
				}));
				// Only the cross-thread path unhooks the callback; LoginMenuClick removes it
				// before adding it again, so one stays attached.
				connManager.Connection.OnLogin -= new agsXMPP.ObjectHandler(this.OnLoginCallback);
				return;
			}

			loginMenu.Text = "Connected";
			
			// Presence and the 300 auto-away timeout are set only when the connection reports
			// itself authenticated; otherwise the menu still reads Connected.
			if (connManager.Connection.Authenticated)
			{
                connManager.SetPresenceStatus("Online");
                connManager.AutoAwayTimeout = 300;
			}
			else
			{
                MessageBox.Show("Unknown error Authenticating");
			}
		}

        private void AuthError(object sender, agsXMPP.Xml.Dom.Element e)
        {
			if (this.InvokeRequired)
			{
				this.Invoke(new System.Threading.ThreadStart(delegate()
				{
					this.AuthError(sender, e);
				}));
                return;
			}

			loginMenu.Enabled = true;
			loginMenu.Text = "Log In";

            string errString;

            // A not-authorized element becomes a username/password message; any other element is
            // shown through its ToString text.
            if (e.HasTag("not-authorized", true))
            {
                errString = "Incorrect username/password";
            }
            else
            {
                errString = e.ToString();
            }

			MessageBox.Show("Authentication Error:\n" + errString);
        }

        private void SocketError(object sender, System.Exception ex)
        {
			if (this.InvokeRequired)
			{
				this.Invoke(new System.Threading.ThreadStart(delegate()
				{
					this.SocketError(sender, ex);
				}));
                return;
			}

			loginMenu.Enabled = true;
			loginMenu.Text = "Log In";

			MessageBox.Show("Unable to connect to Jabber server:\n" + ex.ToString());
		}


		/// <summary>
		/// OK comes from Save, Abort from ConfigureForm's Exit menu, and Cancel from its Cancel
		/// button. On OK the old list's timers stop and the connection closes before the list is
		/// rebuilt and login restarts with the saved settings.
		/// </summary>
		private void OnConfigureMenuClick(object sender, System.EventArgs e)
		{
			ConfigureForm configureDialog = new ConfigureForm(connManager);

            switch (configureDialog.ShowDialog())
			{
				case DialogResult.OK:
					// we need to destroy the old buddy list and create a new one so it visually refreshes
					buddyList.Reset();		// kill timers
					buddyList.Dispose();
					connManager.Connection.Close();
					CreateBuddyList();
					LoginMenuClick(null, null);
					break;
				case DialogResult.Abort:
					Exit(this, null);
					break;
				case DialogResult.Cancel:
					// no changes made
					break;
				default:
					MessageBox.Show("Error: Unknown response received from login form");
					break;
			}
		}


        /// <summary>
        /// Disposes any earlier list, builds a docked replacement that shares the tray icon, titles
        /// the window with the username and connects the list to the manager.
        /// </summary>
        private void CreateBuddyList()
        {
            if (buddyList != null)
            {
                buddyList.Dispose();
            }

            buddyList = new JabberClient.BuddyList();
            buddyList.notifyIcon = notifyIcon;

            this.Text = connManager.Connection.Username;

            buddyList.Dock = System.Windows.Forms.DockStyle.Fill;
            buddyList.Location = new System.Drawing.Point(0, 0);
            buddyList.Name = "buddyList";
            buddyList.TabIndex = 0;
            this.Controls.Add(buddyList);
            buddyList.Connect(connManager, false);
        }

		private void Exit(object sender, System.EventArgs e)
		{
            try
            {
				buddyList.Reset();		// kill timers
				buddyList.Dispose();
            }
            catch { /* if never completed load, may have unitialized buddy list */ }

            if (connManager.Connection != null)
            {
                connManager.Connection.Close();
            }

			// Mono's Application.Exit raises Closing too, which FormClose would cancel.
			this.Closing -= new System.ComponentModel.CancelEventHandler(this.FormClose);
			Application.Exit();
		}

		private void NotifyIconClick(object sender, System.EventArgs e)
		{
            // Keep the presence alive! Otherwise we timeout
            connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;
			if (this.Visible == true)
			{
				this.Visible = false;
			}
			else
			{
				this.Visible = true;
				this.WindowState = FormWindowState.Normal;
				this.Activate();
			}
		}

		private void FormResize(object sender, System.EventArgs e)
		{
            // Keep the presence alive! Otherwise we timeout
            connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;
			if (this.WindowState == FormWindowState.Minimized)
			{
				// Minimising hides the window completely; NotifyIconClick brings it back.
				this.Hide();
			}
		}

		private void FormClose(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling every close keeps the application running behind the tray icon.
			e.Cancel = true;
			this.Hide();
		}

		/// <summary>
		/// Escape hides the window. Back trims the filter, keys from D0 to Z append KeyValue as a
		/// char, and other keys still restart the timer and refilter. Example: typing b then o
		/// gives BO, and bob@host matches because BOB@HOST contains BO.
		/// </summary>
		private void FormKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				this.Hide();
			}
			else
			{
				if (e.KeyCode == Keys.Back)
				{
					if (buddySearchString.Length > 0)
					{
						buddySearchString = buddySearchString.Substring(0, buddySearchString.Length-1);
					}
				}
				else if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.Z)
				{
					buddySearchString += (char) e.KeyValue;
				}

				if (buddySearchString.Length > 0)
				{
					this.Text = "Find: " + buddySearchString;
				}
				else
				{
					this.Text = connManager.Connection.Username;
				}

				// Disabling then enabling restarts the two-second countdown from this key.
				buddySearchTimer.Enabled = false;
				buddySearchTimer.Enabled = true;

				foreach (string key in buddyList.Buddies.Keys)
				{
					if (key.ToUpper().Contains(buddySearchString))
					{
						buddyList.Buddies[key].Visible = true;
					}
					else
					{
						buddyList.Buddies[key].Visible = false;
					}
				}

				buddyList.ReFlow();
			}
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// The notify icon was created in components, so disposing them also removes it from the
		/// tray.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// KeyPreview sends keys to FormKeyDown before the focused child control, Closing goes to
		/// FormClose, and both Exit items share Exit.
		/// </summary>
		private void InitializeComponent()
		{
            this.mainFormResources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.exitMenu = new System.Windows.Forms.MenuItem();
            this.configureMenu = new System.Windows.Forms.MenuItem();
            this.loginMenu = new System.Windows.Forms.MenuItem();
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyMenu = new System.Windows.Forms.ContextMenu();
            this.notifyExitMenuItem = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.loginMenu);
            this.mainMenu.MenuItems.Add(this.configureMenu);
            this.mainMenu.MenuItems.Add(this.exitMenu);
            //
            // exitMenu
            //
			this.exitMenu.Text = "Exit";
			this.exitMenu.Click += new System.EventHandler(this.Exit);
            //
            // loginMenu
            //
			this.loginMenu.Text = "Log In";
			this.loginMenu.Click += new System.EventHandler(this.LoginMenuClick);
            //
            // configureMenu
            //
			this.configureMenu.Text = "Configure";
			this.configureMenu.Click += new System.EventHandler(this.OnConfigureMenuClick);
            //
            // notifyIcon
            //
            this.notifyIcon.Icon = ((System.Drawing.Icon)(this.mainFormResources.GetObject("notifyIcon")));
            this.notifyIcon.Text = "JabberClient";
            this.notifyIcon.Visible = true;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.NotifyIconClick);
            this.notifyIcon.ContextMenu = this.notifyMenu;
            // 
            // notifyMenu
            // 
            this.notifyMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.notifyExitMenuItem});
            //
            // notifyExitMenuItem
            //
            this.notifyExitMenuItem.Index = 0;
            this.notifyExitMenuItem.Text = "Exit";
			this.notifyExitMenuItem.Click += new System.EventHandler(this.Exit);
            //
            // MainForm
            //
			this.ClientSize = new System.Drawing.Size(221, 280);
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "JabberClient";
			this.KeyPreview = true;
            this.Icon = ((System.Drawing.Icon)(this.mainFormResources.GetObject("notifyIcon")));
			// Mono draws no MainMenu on a tool window, so the window is Sizable for its menus to show.
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.MaximizeBox = false;
			this.Resize += new System.EventHandler(this.FormResize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormClose);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormKeyDown);
			this.Load += new System.EventHandler(this.OnMainFormLoad);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
