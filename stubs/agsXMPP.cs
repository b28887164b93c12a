// Stand-in for the agsXMPP library, which no registry here serves: a small XMPP client written
// from its callers in src/ and from the XMPP standards (RFC 6120, RFC 6121, XEP-0085). It talks
// to a real server over TCP: STARTTLS, SASL PLAIN, resource binding, roster, presence, messages.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.net;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Xml.Dom
{
	/// <summary>
	/// An XML element of the stream.
	/// </summary>
	public class Element
	{
		protected static readonly XNamespace Client = "jabber:client";
		protected readonly XElement Xml;

		public Element(XElement xml)
		{
			Xml = xml;
		}

		public bool HasTag(string name, bool deep)
		{
			return (deep ? Xml.Descendants() : Xml.Elements()).Any(e => e.Name.LocalName == name);
		}

		protected string GetTag(string name)
		{
			XElement tag = Xml.Element(Client + name);
			return tag == null ? null : tag.Value;
		}

		protected void SetTag(string name, string value)
		{
			Xml.SetElementValue(Client + name, value);
		}

		protected Jid GetJid(string attribute)
		{
			string jid = (string)Xml.Attribute(attribute);
			return jid == null ? null : new Jid(jid);
		}

		protected static T Parse<T>(string value, T missing) where T : struct
		{
			T result;
			return value != null && Enum.TryParse(value, out result) ? result : missing;
		}

		/// <summary>
		/// The element as XML text.
		/// </summary>
		public override string ToString()
		{
			return Xml.ToString(SaveOptions.DisableFormatting);
		}
	}
}

namespace agsXMPP.net
{
	public enum SocketConnectionType
	{
		Direct,
	}

	public class ClientSocket
	{
		/// <summary>
		/// Milliseconds that Open waits for the TCP connection.
		/// </summary>
		public int ConnectTimeout = 10000;
	}
}

namespace agsXMPP.protocol.extensions.chatstates
{
	public enum Chatstate
	{
		active,
		composing,
		paused,
		inactive,
		gone,
	}
}

namespace agsXMPP.protocol.client
{
	using agsXMPP.protocol.extensions.chatstates;

	public enum ShowType
	{
		/// <summary>
		/// Only NONE, away and xa exist here, so a show of chat or dnd, which the library's
		/// ShowType also has, parses to NONE in this stub.
		/// </summary>
		NONE,
		away,
		xa,
	}

	public enum PresenceType
	{
		available,
		subscribe,
		subscribed,
		unsubscribe,
		unsubscribed,
		unavailable,
		probe,
		error,
	}

	public enum MessageType
	{
		normal,
		chat,
		groupchat,
		headline,
		error,
	}

	public delegate void PresenceHandler(object sender, Presence pres);
	public delegate void MessageHandler(object sender, Message msg);

	public class Presence : Element
	{
		public Presence() : base(new XElement(Client + "presence"))
		{
		}

		public Presence(ShowType show, string status) : this()
		{
			if (show != ShowType.NONE)
			{
				SetTag("show", show.ToString());
			}
			SetTag("status", status);
		}

		internal Presence(XElement xml) : base(xml)
		{
		}

		public PresenceType Type
		{
			get { return Parse((string)Xml.Attribute("type"), PresenceType.available); }
			set { Xml.SetAttributeValue("type", value == PresenceType.available ? null : value.ToString()); }
		}

		public ShowType Show
		{
			get { return Parse(GetTag("show"), ShowType.NONE); }
		}

		public Jid From
		{
			get { return GetJid("from"); }
		}

		internal Jid To
		{
			set { Xml.SetAttributeValue("to", value.Bare); }
		}
	}

	public class Message : Element
	{
		public Message(Jid to) : base(new XElement(Client + "message", new XAttribute("to", to.ToString())))
		{
		}

		internal Message(XElement xml) : base(xml)
		{
		}

		public string Body
		{
			get { return GetTag("body"); }
			set { SetTag("body", value); }
		}

		public MessageType Type
		{
			get { return Parse((string)Xml.Attribute("type"), MessageType.normal); }
			set { Xml.SetAttributeValue("type", value == MessageType.normal ? null : value.ToString()); }
		}

		public Jid From
		{
			get { return GetJid("from"); }
		}

		/// <summary>
		/// The chat state notification (XEP-0085) that the message carries.
		/// </summary>
		public Chatstate Chatstate
		{
			set
			{
				XNamespace ns = "http://jabber.org/protocol/chatstates";
				Xml.Elements().Where(e => e.Name.Namespace == ns).Remove();
				Xml.Add(new XElement(ns + value.ToString()));
			}
		}
	}
}

namespace agsXMPP.protocol.iq.roster
{
	public enum SubscriptionType
	{
		none,
		to,
		from,
		both,
		remove,
	}

	public class RosterItem : Element
	{
		internal RosterItem(XElement xml) : base(xml)
		{
		}

		public Jid Jid
		{
			get { return GetJid("jid"); }
		}

		public SubscriptionType Subscription
		{
			get { return Parse((string)Xml.Attribute("subscription"), SubscriptionType.none); }
		}
	}
}

namespace agsXMPP
{
	public delegate void ObjectHandler(object sender);
	public delegate void ErrorHandler(object sender, Exception ex);
	public delegate void XmppElementHandler(object sender, Element e);

	/// <summary>
	/// A Jabber ID: user@server/resource.
	/// </summary>
	public class Jid
	{
		public readonly string User;
		public readonly string Server;
		public readonly string Resource;

		public Jid(string jid)
		{
			int slash = jid.IndexOf('/');
			if (slash >= 0)
			{
				Resource = jid.Substring(slash + 1);
				jid = jid.Substring(0, slash);
			}
			int at = jid.IndexOf('@');
			User = at >= 0 ? jid.Substring(0, at) : null;
			Server = jid.Substring(at + 1);
		}

		public Jid(string user, string server, string resource)
		{
			User = user;
			Server = server;
			Resource = resource;
		}

		public string Bare
		{
			get { return User == null ? Server : User + "@" + Server; }
		}

		public override string ToString()
		{
			return string.IsNullOrEmpty(Resource) ? Bare : Bare + "/" + Resource;
		}
	}

	/// <summary>
	/// The socket and the stream that a connection writes to.
	/// </summary>
	public class XmppConnection
	{
		public string Server;
		public int Port = 5222;
		protected readonly object sync = new object();
		protected TcpClient socket;
		protected Stream stream;
		/// <summary>
		/// Counts the streams opened and closed, so a reader thread knows when its stream is gone.
		/// </summary>
		protected int session;

		/// <summary>
		/// Writes the element to the stream; nothing is written while no stream is up.
		/// </summary>
		public void Send(Element e)
		{
			Write(e.ToString());
		}

		protected void Write(string xml)
		{
			lock (sync)
			{
				if (stream == null)
				{
					return;
				}
				byte[] data = Encoding.UTF8.GetBytes(xml);
				try
				{
					stream.Write(data, 0, data.Length);
				}
				catch (IOException)
				{
					// the reader thread reports the broken stream
				}
			}
		}

		/// <summary>
		/// Ends the stream and the socket without raising errors.
		/// </summary>
		public virtual void Close()
		{
			lock (sync)
			{
				session++;
				Write("</stream:stream>");
				if (socket != null)
				{
					socket.Close();
				}
				socket = null;
				stream = null;
			}
		}
	}

	/// <summary>
	/// A client connection: logs in on a background thread and raises its events there.
	/// </summary>
	public class XmppClientConnection : XmppConnection
	{
		public delegate void RosterHandler(object sender, RosterItem item);

		private static readonly XNamespace Client = "jabber:client";
		private static readonly XNamespace Roster = "jabber:iq:roster";
		private static int ids;
		private readonly Timer keepAliveTimer;

		public string Username;
		public string Password;
		public string Resource;
		public bool KeepAlive;
		public bool UseStartTLS;
		public SocketConnectionType SocketConnectionType;
		public readonly ClientSocket ClientSocket = new ClientSocket();
		public readonly PresenceManager PresenceManager;
		public readonly RosterManager RosterManager;
		public bool Authenticated { get; private set; }

		public event ObjectHandler OnLogin;
		public event ErrorHandler OnError;
		public event ErrorHandler OnSocketError;
		public event XmppElementHandler OnAuthError;
		public event XmppElementHandler OnRegisterError;
		public event RosterHandler OnRosterItem;
		public event PresenceHandler OnPresence;
		public event MessageHandler OnMessage;

		public XmppClientConnection()
		{
			PresenceManager = new PresenceManager(this);
			RosterManager = new RosterManager(this);
			keepAliveTimer = new Timer(delegate
			{
				if (KeepAlive && Authenticated)
				{
					Write(" ");
				}
			}, null, 60000, 60000);
		}

		/// <summary>
		/// Drops any stream that is still up and logs in again on a background thread.
		/// </summary>
		public void Open()
		{
			Close();
			int mySession;
			lock (sync)
			{
				mySession = session;
			}
			Thread reader = new Thread(delegate() { Run(mySession); });
			reader.IsBackground = true;
			reader.Start();
		}

		public override void Close()
		{
			Authenticated = false;
			base.Close();
		}

		private void Run(int mySession)
		{
			TcpClient client = new TcpClient();
			try
			{
				IAsyncResult connecting = client.BeginConnect(Server, Port, null, null);
				if (!connecting.AsyncWaitHandle.WaitOne(ClientSocket.ConnectTimeout))
				{
					throw new SocketException((int)SocketError.TimedOut);
				}
				client.EndConnect(connecting);
			}
			catch (Exception ex)
			{
				client.Close();
				if (OnSocketError != null)
				{
					OnSocketError(this, ex);
				}
				return;
			}

			try
			{
				lock (sync)
				{
					if (mySession != session)
					{
						client.Close();
						return;
					}
					socket = client;
					stream = client.GetStream();
				}
				Login();
			}
			catch (Exception ex)
			{
				bool current;
				lock (sync)
				{
					current = mySession == session;
				}
				if (current)
				{
					Close();
					if (OnError != null)
					{
						OnError(this, ex);
					}
				}
			}
		}

		private void Login()
		{
			XmlReader reader = StartStream();
			XElement features = Next(reader);
			if (UseStartTLS && features.Elements().Any(e => e.Name.LocalName == "starttls"))
			{
				Write("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
				Next(reader);
				// The stand-in takes the server's certificate as it is: the local server's is self-signed.
				SslStream tls = new SslStream(stream, false, delegate { return true; });
				tls.AuthenticateAsClient(Server, null, SslProtocols.Tls12, false);
				lock (sync)
				{
					stream = tls;
				}
				reader = StartStream();
				Next(reader);
			}

			// This stub only tries SASL PLAIN, whatever mechanisms the server offers; the library
			// also has other mechanisms, such as DIGEST-MD5.
			string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
			Write("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + plain + "</auth>");
			XElement outcome = Next(reader);
			if (outcome.Name.LocalName != "success")
			{
				Close();
				if (OnAuthError != null)
				{
					OnAuthError(this, new Element(outcome));
				}
				return;
			}

			reader = StartStream();
			features = Next(reader);
			Query(reader, "<bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><resource>" + Escape(Resource) + "</resource></bind>");
			if (features.Descendants().Any(e => e.Name.LocalName == "session"))
			{
				Query(reader, "<session xmlns='urn:ietf:params:xml:ns:xmpp-session'/>");
			}

			Authenticated = true;
			Write("<iq type='get' id='roster'><query xmlns='jabber:iq:roster'/></iq>");
			if (OnLogin != null)
			{
				OnLogin(this);
			}

			for (XElement stanza = Next(reader); stanza != null; stanza = Next(reader))
			{
				Dispatch(stanza);
			}
			throw new IOException("The server closed the stream");
		}

		private void Dispatch(XElement stanza)
		{
			switch (stanza.Name.LocalName)
			{
				case "presence":
					if (OnPresence != null)
					{
						OnPresence(this, new Presence(stanza));
					}
					break;
				case "message":
					if (OnMessage != null)
					{
						OnMessage(this, new Message(stanza));
					}
					break;
				case "iq":
					XElement query = stanza.Element(Roster + "query");
					if (query == null)
					{
						break;
					}
					if ((string)stanza.Attribute("type") == "set")
					{
						Write("<iq type='result' id='" + Escape((string)stanza.Attribute("id")) + "'/>");
					}
					foreach (XElement item in query.Elements(Roster + "item"))
					{
						if (OnRosterItem != null)
						{
							OnRosterItem(this, new RosterItem(item));
						}
					}
					break;
			}
		}

		/// <summary>
		/// Sends an iq set during login and waits for its answer.
		/// </summary>
		private void Query(XmlReader reader, string payload)
		{
			Write("<iq type='set' id='login'>" + payload + "</iq>");
			XElement answer = Next(reader);
			if ((string)answer.Attribute("type") != "result")
			{
				throw new IOException("Login refused: " + answer);
			}
		}

		internal void SendIq(XElement query)
		{
			Send(new Element(new XElement(Client + "iq", new XAttribute("type", "set"), new XAttribute("id", "set" + Interlocked.Increment(ref ids)), query)));
		}

		private static string Escape(string text)
		{
			return System.Security.SecurityElement.Escape(text);
		}

		private XmlReader StartStream()
		{
			Write("<?xml version='1.0'?><stream:stream to='" + Escape(Server) + "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
			XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false });
			reader.MoveToContent();
			return reader;
		}

		/// <summary>
		/// Reads the next child of the stream, stopping at its end so that nothing past it is
		/// awaited; null when the stream ends.
		/// </summary>
		private static XElement Next(XmlReader reader)
		{
			XElement current = null;
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						XElement element = new XElement(XName.Get(reader.LocalName, reader.NamespaceURI));
						bool empty = reader.IsEmptyElement;
						while (reader.MoveToNextAttribute())
						{
							if (reader.Prefix != "xmlns" && reader.Name != "xmlns")
							{
								element.SetAttributeValue(XName.Get(reader.LocalName, reader.NamespaceURI), reader.Value);
							}
						}
						if (current != null)
						{
							current.Add(element);
						}
						if (!empty)
						{
							current = element;
						}
						else if (current == null)
						{
							return element;
						}
						break;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.SignificantWhitespace:
						if (current != null)
						{
							current.Add(reader.Value);
						}
						break;
					case XmlNodeType.EndElement:
						if (current == null)
						{
							return null;
						}
						if (current.Parent == null)
						{
							return current;
						}
						current = current.Parent;
						break;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Sends the presences that ask for, end, approve or refuse a subscription.
	/// </summary>
	public class PresenceManager
	{
		private readonly XmppConnection connection;

		internal PresenceManager(XmppConnection connection)
		{
			this.connection = connection;
		}

		public void Subscribe(Jid to)
		{
			Send(to, PresenceType.subscribe);
		}

		public void Unsubscribe(Jid to)
		{
			Send(to, PresenceType.unsubscribe);
		}

		public void ApproveSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.subscribed);
		}

		public void RefuseSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.unsubscribed);
		}

		private void Send(Jid to, PresenceType type)
		{
			Presence presence = new Presence();
			presence.Type = type;
			presence.To = to;
			connection.Send(presence);
		}
	}

	/// <summary>
	/// Adds and removes roster items with roster sets (RFC 6121, 2.3 and 2.5).
	/// </summary>
	public class RosterManager
	{
		private static readonly XNamespace Roster = "jabber:iq:roster";
		private readonly XmppClientConnection connection;

		internal RosterManager(XmppClientConnection connection)
		{
			this.connection = connection;
		}

		public void AddRosterItem(Jid jid)
		{
			connection.SendIq(new XElement(Roster + "query", new XElement(Roster + "item", new XAttribute("jid", jid.Bare))));
		}

		public void RemoveRosterItem(Jid jid)
		{
			connection.SendIq(new XElement(Roster + "query", new XElement(Roster + "item", new XAttribute("jid", jid.Bare), new XAttribute("subscription", "remove"))));
		}
	}
}
