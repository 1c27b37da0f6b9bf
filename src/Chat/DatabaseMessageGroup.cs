using System;

namespace Korero.Chat
{
	/// <summary>
	/// One message of a group chat: the sender's names, the text, the time and the group.
	/// </summary>
	public class DatabaseMessageGroup : DatabaseMessage
	{
		public string Group { get; set; }

		public DatabaseMessageGroup(string firstName, string lastName, string message, DateTime time)
			: base(firstName, lastName, message, time)
		{
		}
	}
}
