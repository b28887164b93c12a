using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using Microsoft.Win32;
using Xunit;
using Message = agsXMPP.protocol.client.Message;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JabberClient.Tests
{
	/// <summary>
	/// Accounts on the local server, the settings the program keeps, message boxes, and a message
	/// loop to wait in.
	/// </summary>
	public static class Harness
	{
		public const int Port = 5222;
		private static readonly string ServerDir = FindServerDir();
		private static int accounts;
		private static readonly List<string> boxes = new List<string>();
		private static readonly System.Threading.Timer boxCloser = new System.Threading.Timer(CloseBoxes, null, 100, 100);

		private static string FindServerDir()
		{
			string dir = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
			while (!File.Exists(Path.Combine(dir, "server", "prosody.cfg.lua")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return Path.Combine(dir, "server");
		}

		/// <summary>
		/// Registers a new account on the local server; its password is "pw" + its name.
		/// </summary>
		public static string NewAccount(string name)
		{
			name = name + Process.GetCurrentProcess().Id + "x" + Interlocked.Increment(ref accounts);
			ProcessStartInfo info = new ProcessStartInfo("prosodyctl", "--config " + Path.Combine(ServerDir, "prosody.cfg.lua") + " register " + name + " localhost pw" + name);
			info.WorkingDirectory = ServerDir;
			info.UseShellExecute = false;
			Process.Start(info).WaitForExit();
			return name;
		}

		/// <summary>
		/// Stores the settings that ConfigureForm saves, with the administrator password already set;
		/// for no user, stores nothing.
		/// </summary>
		public static void StoreSettings(string user, string password, int port)
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\JabberClient", false);
			if (user != null)
			{
				ADS.RegConfig config = new ADS.RegConfig(@"SOFTWARE\JabberClient", true);
				config.Save("adminpassword", Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("jabberpass"))));
				config.Save("username", user);
				config.Save("password", password);
				config.Save("domain", "localhost");
				config.Save("server", "localhost");
				config.Save("port", port);
			}
		}

		/// <summary>
		/// Starts MainForm as Program does, logged in as the user with the stored settings.
		/// </summary>
		public static App StartMainForm(string user)
		{
			StoreSettings(user, "pw" + user, Port);
			App app = new App(new MainForm());
			app.Form.Show();
			WaitFor(() => MainMenu(app.Form, 0).Text == "Connected", "login of " + user);
			return app;
		}

		public static MenuItem MainMenu(Form form, int index)
		{
			return form.Menu.MenuItems[index];
		}

		/// <summary>
		/// The texts of the message boxes shown so far; each box is closed as it shows.
		/// </summary>
		public static List<string> Boxes
		{
			get
			{
				lock (boxes)
				{
					return new List<string>(boxes);
				}
			}
		}

		private static void CloseBoxes(object state)
		{
			try
			{
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToArray())
				{
					lock (boxes)
					{
						string text = (string)Get(box, "msgbox_text");
						if (box.Tag == null)
						{
							box.Tag = text;
							boxes.Add(text);
							box.BeginInvoke(new MethodInvoker(box.Close));
						}
					}
				}
			}
			catch (InvalidOperationException)
			{
				// the list of forms changed while it was read; the next tick looks again
			}
		}

		/// <summary>
		/// Runs the message loop until the condition holds.
		/// </summary>
		public static void WaitFor(Func<bool> condition, string what)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < 15000, "Timed out waiting for " + what + "; boxes: " + string.Join(" | ", Boxes));
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Runs the message loop for a while.
		/// </summary>
		public static void Pump(int milliseconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			WaitFor(() => watch.ElapsedMilliseconds >= milliseconds, "time to pass");
		}

		public static T Open<T>() where T : Form
		{
			return Application.OpenForms.OfType<T>().LastOrDefault();
		}

		/// <summary>
		/// Runs open, which shows a dialog, and acts on the dialog once it shows.
		/// </summary>
		public static void Drive<T>(Action open, Action<T> act) where T : Form
		{
			Exception failure = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				T dialog = Open<T>();
				if (dialog != null && dialog.Visible)
				{
					timer.Dispose();
					try
					{
						act(dialog);
					}
					catch (Exception ex)
					{
						failure = ex;
						dialog.Close();
					}
				}
			};
			timer.Start();
			open();
			if (failure != null)
			{
				throw new Exception("While " + typeof(T).Name + " was open", failure);
			}
		}

		/// <summary>
		/// Opens ModifyBuddiesForm as the Configure dialog's button does.
		/// </summary>
		public static ModifyBuddiesForm OpenModifyBuddies(ConnectionManager manager)
		{
			using (ConfigureForm configure = new ConfigureForm(manager))
			{
				configure.Show();
				Find(configure, "adminPasswordTextBox").Text = "jabberpass";
				((Button)Find(configure, "modifyBuddies")).PerformClick();
			}
			ModifyBuddiesForm form = Open<ModifyBuddiesForm>();
			WaitFor(() => manager.Connection.Authenticated, "the login of ModifyBuddiesForm");
			return form;
		}

		public static object Get(object target, string field)
		{
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (info != null)
				{
					return info.GetValue(target);
				}
			}
			throw new MissingFieldException(target.GetType().Name, field);
		}

		/// <summary>
		/// Calls a handler or an On... method that the control keeps to itself.
		/// </summary>
		public static void Call(object target, string method, params object[] args)
		{
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (info != null)
				{
					info.Invoke(target, args);
					return;
				}
			}
			throw new MissingMethodException(target.GetType().Name, method);
		}

		public static void Click(Control control)
		{
			Call(control, "OnClick", EventArgs.Empty);
		}

		public static Control Find(Control parent, string name)
		{
			return parent.Controls.Find(name, true).Single();
		}

		/// <summary>
		/// Makes the two users mutual buddies: each asks for and approves the other's subscription.
		/// </summary>
		public static void MakeBuddies(string user, string other)
		{
			using (Peer a = new Peer(user), b = new Peer(other))
			{
				a.Connection.PresenceManager.Subscribe(b.Jid);
				b.WaitForPresence(user, PresenceType.subscribe);
				b.Connection.PresenceManager.ApproveSubscriptionRequest(a.Jid);
				b.Connection.PresenceManager.Subscribe(a.Jid);
				a.WaitForPresence(other, PresenceType.subscribe);
				a.Connection.PresenceManager.ApproveSubscriptionRequest(b.Jid);
				a.WaitForRoster(other, SubscriptionType.both);
				b.WaitForRoster(user, SubscriptionType.both);
			}
		}
	}

	/// <summary>
	/// A MainForm and the parts it joins; Dispose ends it as its Exit menu does, but leaves the
	/// test's message loop running.
	/// </summary>
	public class App : IDisposable
	{
		public readonly MainForm Form;

		public App(MainForm form)
		{
			Form = form;
		}

		public ConnectionManager Manager
		{
			get { return (ConnectionManager)Harness.Get(Form, "connManager"); }
		}

		public BuddyList List
		{
			get { return (BuddyList)Harness.Get(Form, "buddyList"); }
		}

		public void Dispose()
		{
			List.Reset();
			Manager.Connection.Close();
			Form.Dispose();
		}
	}

	/// <summary>
	/// A second user on the local server, logged in and available, that records what it receives.
	/// </summary>
	public class Peer : IDisposable
	{
		public readonly XmppClientConnection Connection = new XmppClientConnection();
		public readonly Jid Jid;
		private readonly List<Presence> presences = new List<Presence>();
		private readonly List<Message> messages = new List<Message>();
		private readonly List<RosterItem> roster = new List<RosterItem>();

		public Peer(string user)
		{
			Jid = new Jid(user, "localhost", "");
			Connection.Server = "localhost";
			Connection.Port = Harness.Port;
			Connection.Username = user;
			Connection.Password = "pw" + user;
			Connection.Resource = "peer";
			Connection.UseStartTLS = true;
			Connection.OnPresence += delegate(object sender, Presence pres) { lock (presences) presences.Add(pres); };
			Connection.OnMessage += delegate(object sender, Message msg) { lock (messages) messages.Add(msg); };
			Connection.OnRosterItem += delegate(object sender, RosterItem item) { lock (roster) roster.Add(item); };
			Connection.Open();
			Harness.WaitFor(() => Connection.Authenticated, "peer login of " + user);
			Connection.Send(new Presence(ShowType.NONE, "Online"));
		}

		public Presence WaitForPresence(string from, PresenceType type)
		{
			return Wait(presences, p => p.From.User == from && p.Type == type, type + " from " + from);
		}

		public Presence WaitForShow(string from, ShowType show)
		{
			return Wait(presences, p => p.From.User == from && p.Type == PresenceType.available && p.Show == show, show + " from " + from);
		}

		public Message WaitForMessage(Func<Message, bool> match, string what)
		{
			return Wait(messages, match, what);
		}

		public RosterItem WaitForRoster(string user, SubscriptionType subscription)
		{
			return Wait(roster, i => i.Jid.User == user && i.Subscription == subscription, "roster item " + user + " " + subscription);
		}

		private static T Wait<T>(List<T> list, Func<T, bool> match, string what)
		{
			T found = default(T);
			Harness.WaitFor(() =>
			{
				lock (list)
				{
					found = list.FirstOrDefault(match);
					list.Remove(found);
					return found != null;
				}
			}, what);
			return found;
		}

		public void Dispose()
		{
			Connection.Close();
		}
	}
}
