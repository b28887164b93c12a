using System;
using System.Drawing;
using System.Windows.Forms;

namespace JabberClient
{
	/// <summary>
	/// Shows one chat message as a bitmap drawn once per width; the control's Height is reset to
	/// the height of the wrapped text.
	/// </summary>
	public class ChatMessageControl : System.Windows.Forms.UserControl
	{
		#region class vars
		private String			message;		//message string
		private DateTime		timestamp;		//message timestamp
		private String			username;		//true sender's name (not affected by forwarding)
		private ChatMessageTypes	messageType;	//message type (see ChatMessageTypes class)
		
		Bitmap					rasterizedData;		//the message will be drawn into this Bitmap
		/// <summary>
		/// Only a width change alters line wrapping, so this is the one dimension tracked.
		/// </summary>
		int						tmpWidth = 0;			//used to detect a change in width
		
		ContextMenu				contextMenu;		//the popup context menu
		MenuItem				copyButton;			//the copy button for the context menu
		#endregion
		////////////////////////////////////////////////////////////
	
		#region public member functions
		
		/// <summary>
		/// Constructor takes the message, message type, and time stamp and draws the message into rasterizedData
		/// </summary>
		/// <param name="message">the message string</param>
		/// <param name="msgType">one of the ChatMessageTypes</param>
		/// <param name="timestamp">the desired timestamp</param>
		/// <param name="username">the username of the sender (only used if this is not a system message)</param>
		public ChatMessageControl(String message, ChatMessageTypes msgType, DateTime timestamp, string username)
		{
			//set the background color to white
			BackColor = Color.White;

			//set the context menu
			contextMenu = new System.Windows.Forms.ContextMenu();
			copyButton = new System.Windows.Forms.MenuItem();
			copyButton.Text = "Copy";
			copyButton.Click += new EventHandler( OnCopyButtonClick );
			contextMenu.MenuItems.Add(copyButton);    
            
			this.message = message;
			this.timestamp = timestamp;
			this.username = username;
			messageType = msgType;

			//for this control only!!!  Set the font to a smaller size (messages make better use of space)
			this.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10.0f, FontStyle.Regular);			
			
			//initialize the previously caught dimensions to the current size
			tmpWidth = Width;
		}

		#endregion
		////////////////////////////////////////////////////////////

		#region event override functions
		/// <summary>
		/// If the width has changed, regenerate the images; draw the image
		/// </summary>
		/// <param name="e"></param>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			//only regenerate if the width of the control changes (only the width will effect line wrapping)
			if(Width != tmpWidth)
			{
				// The Height set at the end of CreateRasterizedData raises Resize again before
				// tmpWidth is updated, so the bitmap is drawn once more at the new height; this
				// stops once Height no longer changes.
				CreateRasterizedData();
				tmpWidth = Width;
			}
			
			//invalidate to redraw the control
			Invalidate();
		}

		/// <summary>
		/// draw the control
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);				// base class first

			//draw the image
			if(rasterizedData != null)
				e.Graphics.DrawImage(rasterizedData, 0, 0);
		}
		#endregion
		////////////////////////////////////////////////////////////

		#region misc member functions
		/// <summary>
		/// Render the timestamp, username, and message.  The height of the control will by the vertical extent of the message.
		/// </summary>
		private void CreateRasterizedData()
		{			
			//avoid null paints
			if(Width < 1 || Height < 1)
				return;

			//create appropriate height and width and create the graphics instance, releasing the previous image
			if(rasterizedData != null)
				rasterizedData.Dispose();
			// Sized to the current Height, before the text height is known, so rows drawn below it
			// are clipped until the redraw after the Height change.
			rasterizedData	= new Bitmap(Width, Height);			
			Graphics g = Graphics.FromImage(rasterizedData);			
			
			//set the background color
			using(SolidBrush backBrush = new SolidBrush(JabberColors.ChatTextBackground))
			using(Region backRegion = new Region(new Rectangle(0,0,Width, Height)))
				g.FillRegion(backBrush, backRegion);
			
			SizeF tmpSize;			
			Rectangle tmpRect;
			float tmpY = 0;
			int tmpX = 0;

			SolidBrush tmpBrush;
			switch(messageType)
			{
				case ChatMessageTypes.Incoming:
					tmpBrush = new SolidBrush(JabberColors.IncomingMessage);
					break;
				case ChatMessageTypes.Outgoing:
					tmpBrush = new SolidBrush(JabberColors.OutgoingMessage);
					break;
				case ChatMessageTypes.System:
					tmpBrush = new SolidBrush(JabberColors.SystemMessage);
					break;
				default:
					tmpBrush = new SolidBrush(Color.Black);
					break;
			}
			//draw the timestamp
			String tmpStamp = timestamp.ToLongTimeString();
			tmpSize = g.MeasureString(tmpStamp, Font);
			// Rounding the measured size up keeps the last glyph from being clipped, e.g. 57.3 x
			// 15.6 becomes a 58 x 16 rectangle.
			tmpSize.Width = (float)Math.Ceiling(tmpSize.Width);
			tmpSize.Height = (float)Math.Ceiling(tmpSize.Height);
			tmpRect = new Rectangle(tmpX, (int)Math.Round(tmpY), (int)Math.Round(tmpSize.Width), (int)Math.Round(tmpSize.Height));
			g.DrawString(tmpStamp, Font, tmpBrush, tmpRect);
			// The next field starts right after the rounded-up width of this one.
			tmpX += (int)tmpSize.Width;

			//draw the username or SYSTEM MESSAGE notification
			if(messageType == ChatMessageTypes.System)
			{
				tmpSize = g.MeasureString("** SYSTEM **", Font);
				tmpSize.Width = (float)Math.Ceiling(tmpSize.Width);
				tmpSize.Height = (float)Math.Ceiling(tmpSize.Height);
				tmpRect = new Rectangle(tmpX, (int)Math.Round(tmpY), (int)Math.Round(tmpSize.Width), (int)Math.Round(tmpSize.Height));
				g.DrawString("** SYSTEM **", Font, tmpBrush, tmpRect);
				tmpX += (int)tmpSize.Width;
			}
			else
			{
				// A null username gives "<>", since concatenation treats null as empty.
				String tmpStr = "<" + username + ">";
				tmpSize = g.MeasureString(tmpStr, Font);
				tmpSize.Width = (float)Math.Ceiling(tmpSize.Width);
				tmpSize.Height = (float)Math.Ceiling(tmpSize.Height);
				tmpRect = new Rectangle(tmpX, (int)Math.Round(tmpY), (int)Math.Round(tmpSize.Width), (int)Math.Round(tmpSize.Height));
				g.DrawString(tmpStr, Font, tmpBrush, tmpRect);
				tmpX += (int)tmpSize.Width;
			}

			//draw the message, and release the drawing objects before resizing the control to the lines drawn
			float messageHeight = DrawMultiline(g, message, Font, tmpBrush, tmpX, tmpY);
			// DrawMultiline builds its own brush from this one's colour, so this brush can be
			// released once it returns.
			tmpBrush.Dispose();
			g.Dispose();
			// The control grows or shrinks to the rows actually drawn.
			Height = (int)Math.Round(messageHeight);
		}
		
		/// <summary>
		/// draw strings that break on spaces
		/// </summary>
		/// <param name="g"></param>
		/// <param name="message"></param>
		/// <param name="font"></param>
		/// <param name="brush"></param>
		/// <param name="tmpX"></param>
		/// <param name="tmpY"></param>
		private float DrawMultiline(Graphics g, String message, Font font, SolidBrush brush, float tmpX, float tmpY)
		{
			// Message text is darker than its header: each channel has DarkGray's (169)
			// subtracted, clamped at 0. Blue (0,0,255) becomes (0,0,86), and green (0,128,0)
			// becomes black.
			Color tmpColor = Color.FromArgb(Math.Max(0, brush.Color.R - System.Drawing.Color.DarkGray.R),
				Math.Max(0, brush.Color.G - System.Drawing.Color.DarkGray.G), 
				Math.Max(0, brush.Color.B - System.Drawing.Color.DarkGray.B));
			// This replaces only the local parameter; the caller's brush is untouched, and this
			// one is released below.
			brush = new SolidBrush(tmpColor);

			float xpos = tmpX;
			float ypos = tmpY;
			int  maxFontHeight = 0;

			// Lines split only on '\n', so a "\r\n" ending leaves a '\r' at the end of the line.
			String[] lines = message.Split(new char[] {'\n'});
			foreach(String line in lines)			
			{
				// The spaces themselves are dropped, and consecutive spaces yield empty words.
				String[] substrings = line.Split(new char[] {' '});

				// The first line continues after the timestamp and name; every later line starts
				// at the left edge.
				if(ypos > tmpY)
					xpos = 0;

				foreach(String substr in substrings)
				{
					SizeF size = g.MeasureString(substr, font);
					// A running maximum that is never reset, so every row advances by the tallest
					// word seen so far.
					maxFontHeight = Math.Max(maxFontHeight, (int)Math.Ceiling(size.Height));

					//move to the next line if the control is not large enough
					if(xpos + size.Width > Width)
					{
						xpos = 0;
						ypos += maxFontHeight;
					}
					
					//draw the string
					g.DrawString(substr, font, brush, xpos, ypos);
					// Advances by the rounded width, not the rounded-up width used for the header.
					xpos += (int)Math.Round(size.Width);
				}

				// Each '\n' line ends its row, even if it is empty.
				ypos += maxFontHeight;
			}	
			brush.Dispose();

			// Total height of the rows drawn, e.g. 3 rows at 17 px each returns 51.
			return ypos - tmpY;
		}
		#endregion
		////////////////////////////////////////////////////////////		

		#region event handling functions

		/// <summary>
		/// copy the message to the clipboard
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnCopyButtonClick(Object sender, EventArgs e)
		{
			// Only the message body is copied, without the timestamp or sender.
			System.Windows.Forms.Clipboard.SetDataObject(message);
		}
		/// <summary>
		/// highlight when the mouse moves over it
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter (e);
			BackColor = Color.LemonChiffon;
		}
		/// <summary>
		/// unhighlight when the mouse moves off of the control
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave (e);
			BackColor = Color.White;
		}
		/// <summary>
		/// Show the context menu on a right mouse down
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// The menu opens at the click point, in this control's coordinates.
			if(e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				//show the context menu
				contextMenu.Show(this, new Point(e.X, e.Y));
			}
		}
		#endregion
		////////////////////////////////////////////////////////////		
	}
}
