namespace Korero.Chat
{
	/// <summary>
	/// A group conversation in the conversation list, with its seen flag (1 seen, 0 not).
	/// </summary>
	public class ConversationGroup
	{
		public string Group { get; }

		public int Seen { get; }

		public ConversationGroup(string group, int seen)
		{
			Group = group;
			Seen = seen;
		}
	}
}
