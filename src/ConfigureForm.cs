/*
 * Settings dialog that edits the ConnectionManager passed in by the caller. The login fields stay
 * hidden and Save stays disabled until the manager's CheckPassword accepts the admin box text.
 * Save validates through SetConnInfo, writes every field including Domain, and closes with OK. The
 * Exit menu closes with Abort, Cancel closes plainly, and the caller acts on that result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace JabberClient
{
    public class ConfigureForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnSaveSettings;
        private System.Windows.Forms.Button btnCancel;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Holds the caller's manager; SetConnInfo and the save handler write the edited values
        /// into it.
        /// </summary>
        private JabberClient.ConnectionManager connManager;
        private System.Windows.Forms.TextBox txtDomain;
        private System.Windows.Forms.Label usernameLabel;
        private System.Windows.Forms.TextBox adminPasswordTextBox;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtPort;
        private OpenNETCF.Windows.Forms.GroupBox grpControls;
        private OpenNETCF.Windows.Forms.GroupBox grpAdminPasswd;
        private System.Windows.Forms.Button modifyBuddies;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblDomain;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem exitMenu;

        public ConfigureForm(JabberClient.ConnectionManager manager)
        {
            connManager = manager;
            ControlBox = false;
            InitializeComponent();
            adminPasswordTextBox.Focus();

             // TextChanged handlers are already wired by InitializeComponent, so setting txtDomain
             // here can run DomainTextBoxChanged before txtServer is filled on the next line.
             txtUsername.Text = connManager.Username;
             passwordTextBox.Text = connManager.Password;
             txtDomain.Text = connManager.Domain;
             txtServer.Text = connManager.Server;
             txtPort.Text = connManager.Port.ToString();
            // The result is discarded; the login group's visibility only changes in
            // AdminPasswordTextBoxTextChanged.
            connManager.CheckPassword(adminPasswordTextBox.Text);
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return Cancel, which MainForm
        /// treats as no change.
        /// </summary>
        private void BtnCancelClick(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shows a message and returns false, writing nothing, when Server or Port is empty, the
        /// port text does not parse as an int, or Username is empty. On success it copies Username,
        /// Password, Server and the parsed Port, but not Domain. Example: "5222" becomes 5222,
        /// while "52a2" throws in int.Parse and the exception message is shown.
        /// </summary>
        private bool SetConnInfo()
        {
            if (txtServer.Text == "" || txtPort.Text == "")
            {
                MessageBox.Show("You must enter a Server and Port in the login screen");
                return false;
            }
            else
            {
                int tmpPort = 0;
                try
                {
                    tmpPort = int.Parse(txtPort.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Invalid Port (" + ex.Message + ")");
                    return false;
                }

                if (txtUsername.Text == "")
                {
                    MessageBox.Show("You must enter a username");
                    return false;
                }
                else
                {
                    connManager.Username = txtUsername.Text;
                    connManager.Password = passwordTextBox.Text;
                    connManager.Server = txtServer.Text;
                    connManager.Port = tmpPort;
                    return true;
                }
            }
        }

        /// <summary>
        /// Runs on every keystroke, so the group appears once the typed text is accepted and hides
        /// again if a further edit fails the check.
        /// </summary>
        void AdminPasswordTextBoxTextChanged(object sender, System.EventArgs e)
        {
            if (connManager.CheckPassword(adminPasswordTextBox.Text))
            {
                grpControls.Visible = true;
                btnSaveSettings.Enabled = true;
            }
            else
            {
                grpControls.Visible = false;
                btnSaveSettings.Enabled = false;
            }

        }

        /// <summary>
        /// Tests the manager's Server, not the server box, so each domain edit is copied into the
        /// server box for as long as the manager has no server.
        /// </summary>
        void DomainTextBoxChanged(object sender, System.EventArgs e)
        {
            if (connManager.Server == null)
            {
                txtServer.Text = txtDomain.Text;
            }
        }

        /// <summary>
        /// SetConnInfo's result is not checked, so the buddy form opens either way; valid fields
        /// are in the manager before it is given the manager.
        /// </summary>
        private void ModifyBuddiesClick(object sender, System.EventArgs e)
        {
            SetConnInfo();
            ModifyBuddiesForm modifyBuddiesForm = new ModifyBuddiesForm(connManager);
            modifyBuddiesForm.Show();
        }

        /// <summary>
        /// Abort makes MainForm.OnConfigureMenuClick shut down the whole application.
        /// </summary>
        private void Exit(object sender, System.EventArgs e)
        {
            this.Invoke(new System.Threading.ThreadStart(delegate()
            {
                DialogResult = DialogResult.Abort;
                Close();
            }));

        }

        /// <summary>
        /// Checks the fields with SetConnInfo first, which leaves the dialog open and the manager
        /// untouched when one is empty or the port doesn't parse; then writes every field and also
        /// saves Domain.
        /// </summary>
        private void BtnSaveSettingsClick(object sender, System.EventArgs e)
        {
            if (!SetConnInfo())
                return;
            // Port is parsed from the same text SetConnInfo already accepted. The OK result makes
            // the caller rebuild the buddy list and log in again.
            this.Invoke(new System.Threading.ThreadStart(delegate()
            {
                DialogResult = DialogResult.OK;
                connManager.Username = txtUsername.Text;
                connManager.Password = passwordTextBox.Text;
                connManager.Domain = txtDomain.Text;
                connManager.Server = txtServer.Text;
                connManager.Port = int.Parse(txtPort.Text);

            }));


            Close();

        }

        #region Windows Form Designer generated code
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
        /// The login group starts hidden and Save disabled here; the admin box handler alone
        /// changes both.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.adminPasswordTextBox = new System.Windows.Forms.TextBox();
            this.usernameLabel = new System.Windows.Forms.Label();
            this.grpAdminPasswd = new OpenNETCF.Windows.Forms.GroupBox();
            this.grpControls = new OpenNETCF.Windows.Forms.GroupBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.modifyBuddies = new System.Windows.Forms.Button();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.lblDomain = new System.Windows.Forms.Label();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.btnSaveSettings = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.exitMenu = new System.Windows.Forms.MenuItem();
            this.grpAdminPasswd.SuspendLayout();
            this.grpControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(91, 16);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(121, 22);
            this.txtUsername.TabIndex = 2;
            // 
            // adminPasswordTextBox
            // 
            this.adminPasswordTextBox.Location = new System.Drawing.Point(5, 21);
            this.adminPasswordTextBox.Name = "adminPasswordTextBox";
            this.adminPasswordTextBox.PasswordChar = '*';
            this.adminPasswordTextBox.Size = new System.Drawing.Size(206, 22);
            this.adminPasswordTextBox.TabIndex = 3;
            this.adminPasswordTextBox.TextChanged += new System.EventHandler(this.AdminPasswordTextBoxTextChanged);
            // 
            // usernameLabel
            // 
            this.usernameLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.usernameLabel.Location = new System.Drawing.Point(6, 19);
            this.usernameLabel.Name = "usernameLabel";
            this.usernameLabel.Size = new System.Drawing.Size(79, 20);
            this.usernameLabel.TabIndex = 5;
            this.usernameLabel.Text = "Username:";
            this.usernameLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // grpAdminPasswd
            // 
            this.grpAdminPasswd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.grpAdminPasswd.Controls.Add(this.adminPasswordTextBox);
            this.grpAdminPasswd.Location = new System.Drawing.Point(12, 12);
            this.grpAdminPasswd.Name = "grpAdminPasswd";
            this.grpAdminPasswd.Size = new System.Drawing.Size(215, 50);
            this.grpAdminPasswd.TabIndex = 0;
            this.grpAdminPasswd.Text = "Administrator Password";
            // 
            // grpControls
            // 
            this.grpControls.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.grpControls.Controls.Add(this.passwordTextBox);
            this.grpControls.Controls.Add(this.passwordLabel);
            this.grpControls.Controls.Add(this.modifyBuddies);
            this.grpControls.Controls.Add(this.lblPort);
            this.grpControls.Controls.Add(this.txtPort);
            this.grpControls.Controls.Add(this.lblDomain);
            this.grpControls.Controls.Add(this.txtDomain);
            this.grpControls.Controls.Add(this.usernameLabel);
            this.grpControls.Controls.Add(this.txtUsername);
            this.grpControls.Controls.Add(this.lblServer);
            this.grpControls.Controls.Add(this.txtServer);
            this.grpControls.Location = new System.Drawing.Point(11, 68);
            this.grpControls.Name = "grpControls";
            this.grpControls.Size = new System.Drawing.Size(216, 181);
            this.grpControls.TabIndex = 1;
            this.grpControls.Text = "Login Information:";
            this.grpControls.Visible = false;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(91, 44);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(121, 22);
            this.passwordTextBox.TabIndex = 3;
            // 
            // passwordLabel
            // 
            this.passwordLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.passwordLabel.Location = new System.Drawing.Point(6, 47);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(79, 20);
            this.passwordLabel.TabIndex = 13;
            this.passwordLabel.Text = "Password:";
            this.passwordLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // modifyBuddies
            // 
            this.modifyBuddies.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.modifyBuddies.Location = new System.Drawing.Point(91, 153);
            this.modifyBuddies.Name = "modifyBuddies";
            this.modifyBuddies.Size = new System.Drawing.Size(121, 23);
            this.modifyBuddies.TabIndex = 7;
            this.modifyBuddies.Text = "Modify Buddy List";
            this.modifyBuddies.Click += new System.EventHandler(this.ModifyBuddiesClick);
            // 
            // lblPort
            // 
            this.lblPort.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.lblPort.Location = new System.Drawing.Point(6, 131);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(79, 20);
            this.lblPort.TabIndex = 10;
            this.lblPort.Text = "Port:";
            this.lblPort.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(91, 128);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(121, 22);
            this.txtPort.TabIndex = 6;
            // 
            // lblDomain
            // 
            this.lblDomain.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.lblDomain.Location = new System.Drawing.Point(6, 74);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new System.Drawing.Size(79, 20);
            this.lblDomain.TabIndex = 8;
            this.lblDomain.Text = "Domain:";
            this.lblDomain.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new System.Drawing.Point(91, 72);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(121, 22);
            this.txtDomain.TabIndex = 4;
            this.txtDomain.TextChanged += new System.EventHandler(this.DomainTextBoxChanged);
            // 
            // lblServer
            // 
            this.lblServer.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.lblServer.Location = new System.Drawing.Point(6, 103);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(79, 20);
            this.lblServer.TabIndex = 11;
            this.lblServer.Text = "Server:";
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(91, 100);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(121, 22);
            this.txtServer.TabIndex = 5;
            // 
            // btnSaveSettings
            // 
            this.btnSaveSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSaveSettings.Enabled = false;
            this.btnSaveSettings.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.btnSaveSettings.Location = new System.Drawing.Point(129, 262);
            this.btnSaveSettings.Name = "btnSaveSettings";
            this.btnSaveSettings.Size = new System.Drawing.Size(94, 32);
            this.btnSaveSettings.TabIndex = 9;
            this.btnSaveSettings.Text = "Save Changes";
            this.btnSaveSettings.Click += new System.EventHandler(this.BtnSaveSettingsClick);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.btnCancel.Location = new System.Drawing.Point(12, 262);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(94, 32);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.BtnCancelClick);
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.exitMenu);
            // 
            // exitMenu
            // 
            this.exitMenu.Text = "Exit";
            this.exitMenu.Click += new System.EventHandler(this.Exit);
            // 
            // ConfigureForm
            // 
            this.ClientSize = new System.Drawing.Size(235, 306);
            this.Menu = this.mainMenu;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSaveSettings);
            this.Controls.Add(this.grpControls);
            this.Controls.Add(this.grpAdminPasswd);
            this.Name = "ConfigureForm";
            this.Text = "Login";
            this.grpAdminPasswd.ResumeLayout(false);
            this.grpControls.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
