/*
 * Saves one instant message given on the command line, then prints that avatar's latest messages
 * and the conversation list, blocking on each database task in turn. It then runs a Windows Forms
 * message loop just long enough to show one popup, whose click marks the conversation seen.
 */
using Korero.Chat;
using Korero.Database;
using Korero.Notifications;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Korero.Example
{
	/// <summary>
	/// Does a chat client's part when an instant message arrives: saves it, prints the avatar's
	/// history and the conversation list, and shows the message as a popup whose click marks the
	/// conversation seen.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Milliseconds the popup stays up; the exit timer adds 1000, so the loop ends at 5000 ms.
		/// </summary>
		const int PopupTimeout = 4000;

		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: Korero.Example.exe <first name> <last name> <message>");
				return 1;
			}

			var firstName = args[0];
			var lastName = args[1];
			var name = firstName + " " + lastName;
			var database = new MessageDatabase();
			// Waiting here makes the save finish before the load below reads the history.
			database.SaveMessage(new DatabaseMessage(firstName, lastName, args[2], DateTime.UtcNow)).Wait();

			Console.WriteLine("Latest messages from {0}:", name);
			foreach (var message in database.LoadMessages(firstName, lastName, 10).Result)
			{
				Console.WriteLine("  {0:yyyy-MM-dd HH:mm:ss} {1}", message.Time, message.Message);
			}

			Console.WriteLine("Conversations:");
			foreach (var conversation in database.LoadConversations().Result)
			{
				Console.WriteLine("  {0} {1} (seen {2})", conversation.FirstName, conversation.LastName, conversation.Seen);
			}

			// FromCurrentSynchronizationContext throws when the thread has no context, so this
			// must come first.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			using (var manager = new NotificationManager(TaskScheduler.FromCurrentSynchronizationContext()))
			using (var exitTimer = new System.Windows.Forms.Timer { Interval = PopupTimeout + 1000 })
			{
				manager.ShowNotification(name, args[2], null, PopupTimeout, () => database.MarkConversationSeen(name, true).Wait());
				exitTimer.Tick += (sender, e) => Application.ExitThread();
				exitTimer.Start();
				// With no form given, this loop runs until the exit timer's ExitThread.
				Application.Run();
			}

			return 0;
		}
	}
}
