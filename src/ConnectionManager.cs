/*
 * Wraps one XmppClientConnection together with a registry-backed store for account settings, an
 * idle timer and an admin-password check. LoadConfiguration reads the stored settings into the
 * connection, the property setters write changed values back to the store, and Login opens the
 * connection with whatever they hold. The idle timer sends Online when armed and Idle once it
 * expires while authenticated.
 */
using System;
using agsXMPP;
using System.Windows.Forms;
using agsXMPP.protocol.client;
using ADS;
using System.Security.Cryptography;
using System.Text;


namespace JabberClient
{
	/// <summary>
	/// Enscapsulates and ads some handy utility functions to agsXMPP
	/// </summary>
	public class ConnectionManager
	{
		#region initializing
		/// <summary>
		/// Static and reassigned by every constructor call, so all instances share whichever store
		/// was created last.
		/// </summary>
		public static RegConfig	RegConfig;
		private string			domain;
		private XmppClientConnection conn;
		private Timer			autoAwayTimer;
		
		/// <summary>
		/// Creates the XmppClientConnection with appropriate default settings
		/// </summary>
		public ConnectionManager()
		{
			RegConfig = new ADS.RegConfig(@"SOFTWARE\JabberClient", true);
			
			conn = new XmppClientConnection();
			conn.KeepAlive = true;
			conn.Resource = ".NET Jabber Client"; 
			conn.SocketConnectionType = agsXMPP.net.SocketConnectionType.Direct;
			conn.UseStartTLS = true;
			conn.ClientSocket.ConnectTimeout = 1000;
		}
		#endregion
		////////////////////////////////////////////////////////////
		#region public member functions
		public void Login()
		{
			// An authenticated connection is closed first so Open starts a fresh session.
			if(conn.Authenticated)
			{
				conn.Close();
			}
			conn.Open();
		}
	
		/// <summary>
		/// Returns false when username, password, domain or server is missing; an absent or
		/// non-integer port falls back to 5222 and is saved back through the Port setter. Server
		/// goes through its property, so a stored value is rewritten to the store.
		/// </summary>
		public bool LoadConfiguration()
		{					
			//asume we have all the config we need
			bool result = true;

			//simple config items
			conn.Username = (string)RegConfig.Retrieve("username");
			if(conn.Username == null)
				result = false;
				
			conn.Password = (string)RegConfig.Retrieve("password");
			if(conn.Password == null)
				result = false;

			domain = (string)RegConfig.Retrieve("domain");
			if(domain == null)
				result = false;
			Server = (string)RegConfig.Retrieve("server");
			if(Server == null)
				result = false;

			//integer config items
			try
			{
				Port = (int)RegConfig.Retrieve("port");
			}
			catch
			{
				Port = 5222;
			}		

			return result;
		}

		/// <summary>
		/// Setting this property to a value >0 enables the autoaway timer
		/// </summary>
		public int AutoAwayTimeout
		{
			get
			{
				if(autoAwayTimer != null)
				{
					// Interval is in milliseconds, so a 300-second timeout reads back as 300000 /
					// 1000 = 300; -1 means no timer.
					return autoAwayTimer.Interval / 1000;
				}
				else
				{
					return -1;
				}
			}
			// Any set discards the current timer; a positive value creates a fresh one and sends
			// Online presence, while zero or less leaves auto-away off.
			set
			{
				//disable and kill existing timer
				if(autoAwayTimer != null)
				{
					autoAwayTimer.Enabled = false;					
					autoAwayTimer.Dispose();
					autoAwayTimer = null;
				}

				//create new timer
				if(value > 0)
				{
					autoAwayTimer = new Timer();
					autoAwayTimer.Interval = value * 1000;
					autoAwayTimer.Tick += new EventHandler(delegate(object o, EventArgs ea)
					{
						// Idle is sent once and the timer stops; while unauthenticated the timer
						// keeps running and checks again on the next tick.
						if(Connection.Authenticated)
						{
							SetPresenceStatus("Idle");
							autoAwayTimer.Enabled = false;
						}
					});
					autoAwayTimer.Enabled = true;

					SetPresenceStatus("Online");
				}				
			}
		}

		/// <summary>
		/// Safely send a presence packet on the connection
		/// </summary>
		/// <param name="status">"Away", "Idle" or "Online"</param>
		public void SetPresenceStatus(string status)
		{
			// Does nothing when not authenticated, so an unknown status only throws once the
			// connection is authenticated.
			if(Connection.Authenticated)
			{
				Presence presence;
				switch(status)
				{
					case "Away":
						presence = new Presence(ShowType.away, "Away");
						presence.Type = PresenceType.available;
						break;
					case "Idle":
						presence = new Presence(ShowType.xa, "Idle");
						presence.Type = PresenceType.available;
						break;
					case "Online":
						presence = new Presence(ShowType.NONE, "Online");
						break;
					default:
						throw new Exception("Unsupported Presence Type");
				}

				conn.Send(presence);
			}
		}
		
		public bool CheckPassword(string password)
		{
			try
			{
				// A missing entry also fails the string test, so a first run installs and saves
				// the default hash.
				object config = RegConfig.Retrieve("adminpassword");
				// A number is the old runtime-dependent hash, which could only be the default's.
				if(!(config is string))
				{
					MessageBox.Show("The default password (jabberpass) has been set");
					config = HashPassword(@"jabberpass");
					RegConfig.Save("adminpassword", config);
				}

				// Compares Base64 hashes, so the stored value must come from HashPassword.
				if(HashPassword(password) == (string)config)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch(Exception e)
			{
				MessageBox.Show("Error checking admin password:\n" + e.ToString());
				return false;
			}
		}

		/// <summary>
		/// The SHA-256 hash of the password, in Base64, as the admin password is stored
		/// </summary>
		private static string HashPassword(string password)
		{
			using(SHA256 sha = SHA256.Create())
			{
				// UTF-8 bytes in, 32 hash bytes out, which Base64 encodes as 44 characters.
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
			}
		}

		#endregion
		////////////////////////////////////////////////////////////
		#region properties
		public string Username
		{
			get
			{
				return conn.Username;
			}
			set
			{
				// Null is ignored here and in the other string setters, leaving both the
				// connection and the stored value unchanged.
				if(value != null)
				{
					conn.Username = value;
					RegConfig.Save("username", value);
				}
			}
		}
		
		public string Password
		{
			get
			{
				return conn.Password;
			}
			set
			{
				if(value != null)
				{
					conn.Password = value;
					RegConfig.Save("password", value);
				}
			}
		}

		public string Domain
		{
			get
			{
				return domain;
			}
			set
			{
				if(value != null)
				{
					domain = value;
					RegConfig.Save("domain", value);
				}
			}
		}

		public string Server
		{
			get
			{
				return conn.Server;
			}
			set
			{
				if(value != null)
				{
					conn.Server = value;
					RegConfig.Save("server", value);
				}
			}
		}

		public int Port
		{
			get
			{
				return conn.Port;
			}
			set
			{
				conn.Port = value;
				RegConfig.Save("port", value);
			}
		}

		public XmppClientConnection Connection
		{
			get
			{
				return conn;
			}
			set
			{
				// Replacing the connection does not reapply the constructor's defaults; the other
				// properties read from the new one.
				conn = value;
			}
		}
		#endregion
	}
}
