/*
 * Checks MessageDatabase round trips for avatar, self and group messages, the seen flags of the
 * conversation lists, and a save that repeats a time. Each test gets its own database object and a
 * fresh GUID last name, so any filter by name sees only that test's rows. NextTime draws from one
 * static counter shared by all instances, and every save is awaited before the next, so later
 * saves always carry later times.
 */
using Korero.Chat;
using Korero.Database;

using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace Korero.Tests
{
	/// <summary>
	/// Runs against the real database file under the home folder, so each test uses names of its
	/// own and times that no earlier run used (Time is the tables' key).
	/// </summary>
	public class MessageDatabaseTests
	{
		/// <summary>
		/// Integer division then multiplication drops the last digit, e.g. 12345 ticks becomes
		/// 12340, so the start is a whole microsecond; each NextTime adds 10 ticks, one
		/// microsecond, keeping every time whole and increasing.
		/// </summary>
		static long ticks = DateTime.UtcNow.Ticks / 10 * 10;

		/// <summary>
		/// A fresh time, whole microseconds as the saved format keeps them.
		/// </summary>
		static DateTime NextTime() => new DateTime(Interlocked.Add(ref ticks, 10), DateTimeKind.Utc);

		/// <summary>
		/// xUnit builds a new class instance per test, so this field and the name below are not
		/// shared between tests.
		/// </summary>
		readonly MessageDatabase database = new MessageDatabase();

		/// <summary>
		/// Also reused as a group name, so group rows of a test are kept apart from other runs too.
		/// </summary>
		readonly string lastName = Guid.NewGuid().ToString();

		[Fact]
		public async Task LoadMessagesGivesTheAvatarsLatestMessagesOldestFirst()
		{
			await database.SaveMessage(new DatabaseMessage("Ann", lastName, "one", NextTime()));
			var second = NextTime();
			// Saved under a culture with another calendar, as a Thai user's client would.
			var culture = CultureInfo.CurrentCulture;
			// Only the SaveMessage call runs under th-TH; the culture is restored before the
			// await, so later saves and tests use the original culture.
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			var saving = database.SaveMessage(new DatabaseMessage("Ann", lastName, "two", second));
			CultureInfo.CurrentCulture = culture;
			await saving;
			await database.SaveMessage(new DatabaseMessage("Ann", lastName, "three", NextTime()));
			await database.SaveMessage(new DatabaseMessage("Bob", lastName, "other avatar", NextTime()));

			// Ann has three messages; a limit of 2 must give the latest two, "two" then "three",
			// and Bob's row is left out by first name.
			var messages = (await database.LoadMessages("Ann", lastName, 2)).ToList();

			Assert.Equal(new[] { "two", "three" }, messages.Select(m => m.Message));
			// The time saved under th-TH must come back equal, so the stored time must not depend
			// on the current culture's calendar.
			Assert.Equal(second, messages[0].Time);
			Assert.Equal("Ann", messages[0].FirstName);
		}

		[Fact]
		public async Task SelfMessagesComeBackAndTheirConversationIsAlwaysSeen()
		{
			await database.SaveSelfMessage(new DatabaseMessage("Me", lastName, "note to self", NextTime()));

			Assert.Equal("note to self", Assert.Single(await database.LoadSelfMessages("Me", lastName, 10)).Message);
			// The self conversation is seen (1) although nothing marked it.
			var conversation = Assert.Single(await database.LoadSelfConversations(), c => c.LastName == lastName);
			Assert.Equal("Me", conversation.FirstName);
			Assert.Equal(1, conversation.Seen);
		}

		[Fact]
		public async Task GroupMessagesComeBackWithTheirGroupOldestFirst()
		{
			var group = Guid.NewGuid().ToString();
			await database.SaveGroupMessage(new DatabaseMessageGroup("Ann", lastName, "hello", NextTime()) { Group = group });
			await database.SaveGroupMessage(new DatabaseMessageGroup("Bob", lastName, "hi", NextTime()) { Group = group });
			// Cy's message goes to another group and must not appear in the load below.
			await database.SaveGroupMessage(new DatabaseMessageGroup("Cy", lastName, "elsewhere", NextTime()) { Group = lastName });

			var messages = (await database.LoadMessagesGroup(group, 10)).ToList();

			Assert.Equal(new[] { "hello", "hi" }, messages.Select(m => m.Message));
			Assert.Equal("Bob", messages[1].FirstName);
			Assert.All(messages, m => Assert.Equal(group, m.Group));
			// A group conversation that nobody marked starts unseen (0).
			Assert.Equal(0, Assert.Single(await database.LoadGroupConversations(), c => c.Group == group).Seen);
		}

		[Fact]
		public async Task MarkConversationSeenSetsAndClearsTheSeenFlag()
		{
			await database.SaveMessage(new DatabaseMessage("Ann", lastName, "unread", NextTime()));
			await database.SaveGroupMessage(new DatabaseMessageGroup("Ann", lastName, "unread", NextTime()) { Group = lastName });
			// Reloads the conversation list on each call, so every assertion reads the stored flag
			// afresh.
			Func<Task<int>> avatarSeen = async () => Assert.Single(await database.LoadConversations(), c => c.LastName == lastName).Seen;

			Assert.Equal(0, await avatarSeen());
			// An avatar conversation is named by first and last name joined by one space; the next
			// call names the group by its group name alone.
			await database.MarkConversationSeen("Ann " + lastName, true);
			await database.MarkConversationSeen(lastName, true);
			Assert.Equal(1, await avatarSeen());
			Assert.Equal(1, Assert.Single(await database.LoadGroupConversations(), c => c.Group == lastName).Seen);
			// Passing false clears the flag again, back to 0.
			await database.MarkConversationSeen("Ann " + lastName, false);
			Assert.Equal(0, await avatarSeen());
		}

		[Fact]
		public async Task SaveWithARepeatedTimeIsSwallowedAndKeepsTheFirstMessage()
		{
			var time = NextTime();
			await database.SaveMessage(new DatabaseMessage("Ann", lastName, "first", time));
			// Same time as the first save: the call must not throw, and the load below must still
			// find only "first".
			await database.SaveMessage(new DatabaseMessage("Ann", lastName, "second", time));

			Assert.Equal("first", Assert.Single(await database.LoadMessages("Ann", lastName, 10)).Message);
		}
	}
}
