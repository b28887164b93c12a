/*
 * Hosts one conversation with a single buddy: typed text is sent as an XMPP chat message and
 * echoed locally, incoming messages arrive through ReceiveMessageFromBuddy, and each becomes a
 * ChatMessageControl appended to a scrolling panel. Typing and closing also send chat-state
 * notifications. Closing only hides the form, so the same instance can be shown again with its
 * history. Most user actions reassign AutoAwayTimeout to itself, which restarts the idle timer.
 */
using System;
using System.ComponentModel;

using agsXMPP;

using System.Drawing;
using System.Windows.Forms;
using agsXMPP.protocol.client;
using Tomaj;
using ADS;
using agsXMPP.protocol.extensions.chatstates;
using Message = agsXMPP.protocol.client.Message;

namespace JabberClient
{
	public class ChatWindow : Form
	{
		#region designer callbacks
        /// <summary>
        /// Reassigning the timeout to its own value rebuilds the idle timer and re-announces Online
        /// presence, so any activity here postpones the switch to Idle.
        /// </summary>
        private void InputBoxTextChanged(object sender, EventArgs e)
        {
			connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;

			sendButton.Enabled = inputBox.Text.Length > 0;

			// Composing is sent only when the box holds exactly one character, such as after the
			// first keystroke into an empty box, so further typing sends nothing more.
			if(inputBox.Text.Length == 1)
			{
				Message msg = new Message(buddy.Jid);
				msg.Chatstate = Chatstate.composing;
				msg.Body = null;

				connManager.Connection.Send(msg);
			}
			else if(inputBox.Text.Length == 0)
			{
				// Reached when the box is emptied by hand or by SendButtonClick clearing it,
				// telling the buddy typing has stopped.
				Message msg = new Message(buddy.Jid);
				msg.Chatstate = Chatstate.active;
				msg.Body = null;

				connManager.Connection.Send(msg);
			}
        }

		private void SendButtonClick(object sender, EventArgs e)
		{
			connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;

			Message msg = new Message(buddy.Jid);
			msg.Body = inputBox.Text;
			msg.Type = MessageType.chat;
			connManager.Connection.Send(msg);

			// Clearing the box raises InputBoxTextChanged with length zero, which disables the
			// send button and sends the active chat state.
			inputBox.Text = "";

			UpdateChatText(DateTime.Now, ChatMessageTypes.Outgoing, connManager.Connection.Username, msg.Body);

			if(buddy.Status == Buddy.StatusType.Unavailable)
			{
				UpdateChatText(DateTime.Now, ChatMessageTypes.System, null, "User appears to be offline.  Your message will be received next time the user signs on.");
			}
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;

			//too lazy... so calling plain ol close from here...
			Message msg = new Message(buddy.Jid);
			// Close below runs ChatWindowFormClosing, which additionally sends the gone state.
			msg.Chatstate = Chatstate.active;

			connManager.Connection.Send(msg);

			Close();
		}
		#endregion
		////////////////////////////////////////////////////////////
		#region initializing
		private ConnectionManager			connManager;
		private Buddy						buddy;
		private System.ComponentModel.ComponentResourceManager chatWindowResources;
		public  agsXMPP.protocol.client.MessageHandler	messageReceivedHandler;	//Closure that handles incoming (context-specific) messages
			
		public  bool						visible = false;
		/// <summary>
		/// This instance is replaced by the one InitializeComponent creates.
		/// </summary>
		private ADS.FlowLayoutPanel			chatText = new ADS.FlowLayoutPanel();
		private Tomaj.PictureButton			closeButton;
		private Tomaj.PictureButton			sendButton;
		private System.Windows.Forms.TextBox inputBox;

		public ChatWindow(ConnectionManager connManager, Buddy buddy)
		{
			this.connManager = connManager;
			this.buddy = buddy;
			messageReceivedHandler = new agsXMPP.protocol.client.MessageHandler(ReceiveMessageFromBuddy);
			// Must exist before InitializeComponent, which loads the button images from it.
			this.chatWindowResources = new System.ComponentModel.ComponentResourceManager(typeof(ChatWindow));
			
			InitializeComponent();
			// Set after InitializeComponent, which would otherwise overwrite the title with its
			// default.
			this.Text = buddy.Username;
		}

        public delegate void MessageReceived(agsXMPP.protocol.client.Message msg);
        public void ReceiveMessageFromBuddy(Object sender, agsXMPP.protocol.client.Message msg)
        {
			// An error-type reply is reported as the buddy being offline instead of showing its
			// body.
			if(msg.Type == agsXMPP.protocol.client.MessageType.error)
			{
				UpdateChatText(DateTime.Now, ChatMessageTypes.System, null, "User appears to be offline.  Your message was not received.");
			}
			else
			{
				UpdateChatText(DateTime.Now, ChatMessageTypes.Incoming, msg.From.User, msg.Body);
			}
        }
		#endregion
		////////////////////////////////////////////////////////////
		#region misc member functions
		public void UpdateChatText(DateTime timestamp, ChatMessageTypes msgType, string username, string msg)
		{
			//create the control
			ChatMessageControl tmpChat = new ChatMessageControl(msg, msgType, timestamp, username);

			//set the width to the chat window...this is needed b/c the 
			//control width isn't set prior to Add, and the FlowLayoutPanel
			//won't anchor until it's been added
			tmpChat.Width = chatText.Width;

			//set the anchor
			tmpChat.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
			
			//add it to the form
			chatText.Add(tmpChat, true);

			//update the scroll bar
			if(chatText.VScrollBar.Visible)
				chatText.VScrollBar.Value = chatText.VScrollBar.Maximum - chatText.VScrollBar.LargeChange + 1;
		}
		#endregion
		////////////////////////////////////////////////////////////
		#region events
		private void ChatWindowActivated(object sender, EventArgs e)
		{
			connManager.AutoAwayTimeout = connManager.AutoAwayTimeout;

			inputBox.Focus();
			visible = true;
		}

		private void ChatWindowFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling turns the close into a hide, so the window and its message history
			// survive for the next conversation.
			e.Cancel = true;

			Message msg = new Message(buddy.Jid);
			msg.Chatstate = Chatstate.gone;

			connManager.Connection.Send(msg);

			visible = false;
			Hide();
			buddy.BackColor = JabberColors.BuddyListItem;
		}

		/// <summary>
		/// Close the form if escape is pressed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ChatWindowKeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Escape)
			{
				Close();
			}
		}

		/// <summary>
		/// Submit on enter key
		/// </summary>
		/// <param name="keyData"></param>
		/// <returns></returns>
		protected override bool ProcessDialogKey(Keys keyData) 
		{
			// Enter is consumed even while sending is disabled, so the multiline input box never
			// receives a newline from it.
			if (keyData == Keys.Enter) 
			{
				if(sendButton.Enabled)
					SendButtonClick(this, null);
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}
		#endregion
		////////////////////////////////////////////////////////////
		#region designer stuff
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Places the controls for a 320 by 300 client area and anchors them so resizing grows the
		/// chat panel and input width. The minimum size works out to 72 + 72 + 20 = 164 wide and 34
		/// + 36 + 60 = 130 high.
		/// </summary>
		private void InitializeComponent()
		{		
            ClientSize = new System.Drawing.Size(320, 300);
			
			Size INPUTBOX_SIZE						= new Size(310, 34 );
			Size CHATTEXT_SIZE						= new Size(310, 216 );
			Point INPUTBOX_LOCATION					= new Point(4, 224 );
			Point CLOSEBUTTON_LOCATION				= new Point(4, 260 );
			Size CLOSEBUTTON_SIZE					= new Size(72, 36 );
			Point SENDBUTTON_LOCATION				= new Point(244, 260 );
			Size SENDBUTTON_SIZE					= new Size(72, 36 );
			
			//setup the inputBox
			this.inputBox						= new System.Windows.Forms.TextBox();
			this.chatText						= new ADS.FlowLayoutPanel();
			this.closeButton					= new Tomaj.PictureButton();
			this.sendButton						= new Tomaj.PictureButton();
			SuspendLayout();

			this.inputBox.Anchor				= AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.inputBox.Multiline				= true;
			this.inputBox.Name					= "inputBox";
			this.inputBox.Size					= INPUTBOX_SIZE;
			this.inputBox.Location				= INPUTBOX_LOCATION;
			this.inputBox.BorderStyle			= BorderStyle.FixedSingle;
			this.inputBox.TabIndex				= 0;
			this.inputBox.TextChanged			+= new System.EventHandler(InputBoxTextChanged);
			
			//chat messages window
			this.chatText.Anchor				= (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
 			this.chatText.BackColor				= JabberColors.ChatTextBackground;
			this.chatText.Location				= new Point(4, 4);
			this.chatText.Name					= "chatText";
			this.chatText.Size					= CHATTEXT_SIZE;
			this.chatText.TabIndex				= 1;				
			this.chatText.ControlMargins		= 0;

			//close button
			this.closeButton.Anchor				= (AnchorStyles.Bottom | AnchorStyles.Left);
			this.closeButton.Name				= "closeButton";
			this.closeButton.Location			= CLOSEBUTTON_LOCATION;
			this.closeButton.Size				= CLOSEBUTTON_SIZE;
			this.closeButton.TabIndex			= 2;
			this.closeButton.Text				= "Close";
			this.closeButton.ImageUp			= (Bitmap)chatWindowResources.GetObject("ChatCloseUp");
			this.closeButton.ImageDown			= (Bitmap)chatWindowResources.GetObject("ChatCloseDown");
			this.closeButton.Click				+= new System.EventHandler(CloseButtonClick);

			//send button
			this.sendButton.Anchor				= (AnchorStyles.Bottom | AnchorStyles.Right);
			this.sendButton.Enabled				= false;
			this.sendButton.Name				= "sendButton";
			this.sendButton.Location			= SENDBUTTON_LOCATION;
			this.sendButton.Size				= SENDBUTTON_SIZE;
			this.sendButton.ImageUp				= (Bitmap)chatWindowResources.GetObject("ChatSendUp");
			this.sendButton.ImageDown			= (Bitmap)chatWindowResources.GetObject("ChatSendDown");
			this.sendButton.TabIndex			= 3;
			this.sendButton.Text				= "Send";
			this.sendButton.Click				+= new System.EventHandler(SendButtonClick);
			
			this.closeButton.Cursor				= Cursors.Hand;
			this.sendButton.Cursor				= Cursors.Hand;

			//add controls to form
			this.Controls.Add(this.chatText);
			this.Controls.Add(this.inputBox);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.sendButton);
			
			BackColor							= JabberColors.FormBackground;
			KeyPreview							= true;
	
			//init form object
			Name								= "ChatWindow";
			Text								= "Chat Window";
			FormBorderStyle						= FormBorderStyle.SizableToolWindow;
			MinimumSize							= new Size(closeButton.Width + sendButton.Width + 20, inputBox.Size.Height + sendButton.Height + 60);

			//events
			this.Activated						+= new System.EventHandler(ChatWindowActivated);
			this.GotFocus						+= new System.EventHandler(ChatWindowActivated);
			this.Closing						+= new System.ComponentModel.CancelEventHandler(ChatWindowFormClosing);
			this.KeyDown						+= new KeyEventHandler(ChatWindowKeyDown);
			
			ResumeLayout(false);
		}
		#endregion
		////////////////////////////////////////////////////////////
	}
}
