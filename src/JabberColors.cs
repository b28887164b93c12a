/*
 * Shared colour constants for the chat client: chat and form backgrounds, buddy-list entry states
 * for no window, an open window and unread messages, and the text colours for incoming, system and
 * outgoing messages.
 */
using System.Drawing;

namespace JabberClient
{
	public static class JabberColors
	{
		public static readonly Color ChatTextBackground = Color.White;
		public static readonly Color FormBackground = Color.FromArgb(232,232,232);
		public static readonly Color BuddyListItem = Color.White;
		public static readonly Color BuddyListItemWithOpenWindow = Color.FromArgb(232, 255, 232);
		public static readonly Color BuddyListItemWithUnreadMessages = Color.FromArgb(255, 200, 200);
		public static readonly Color IncomingMessage = Color.Red;
		public static readonly Color SystemMessage = Color.Green;
		public static readonly Color OutgoingMessage = Color.Blue;
	}
}
