using System;

namespace Korero.Chat
{
	/// <summary>
	/// One message of a conversation with an avatar, as saved to and loaded from the message
	/// history.
	/// </summary>
	public class DatabaseMessage
	{
		public string FirstName { get; }

		public string LastName { get; }

		public string Message { get; }

		public DateTime Time { get; }

		public DatabaseMessage(string firstName, string lastName, string message, DateTime time)
		{
			FirstName = firstName;
			LastName = lastName;
			Message = message;
			Time = time;
		}
	}
}
