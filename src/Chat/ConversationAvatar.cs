namespace Korero.Chat
{
	/// <summary>
	/// A conversation with an avatar in the conversation list, with its seen flag (1 seen, 0 not).
	/// </summary>
	public class ConversationAvatar
	{
		public string FirstName { get; }

		public string LastName { get; }

		public int Seen { get; }

		public ConversationAvatar(string firstName, string lastName, int seen)
		{
			FirstName = firstName;
			LastName = lastName;
			Seen = seen;
		}
	}
}
