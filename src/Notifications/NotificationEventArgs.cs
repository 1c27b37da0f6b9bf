using System;
using System.IO;

namespace Korero.Notifications
{

	/// <summary>
	///     Event arguments source for the event that contains the notification
	///     UI.
	/// </summary>
	public class NotificationEventArgs : EventArgs
	{
		/// <summary>
		///     Initializes a new instance of the <see cref="NotificationEventArgs" />
		///     class.
		/// </summary>
		public NotificationEventArgs(string title, string message, Stream sound, int timeout)
		{
			// The values are stored exactly as they are passed in, with no checks, so a null
			// title, message or sound is kept.
			Title = title;
			Message = message;
			Sound = sound;
			// Timeout is stored as given; the units and the effect of zero or a negative value are
			// left to the code that reads it.
			Timeout = timeout;
		}
		#region Properties
		/// <summary>
		/// Gets or sets the Timeout of the notification.
		/// </summary>
		public int Timeout { get; set; }

		/// <summary>
		/// Gets or sets the sound played for the notification.
		/// </summary>
		public Stream Sound { get; set; }

		/// <summary>
		/// Gets or sets the message text of the notification.
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// gets or sets the title of the notification
		/// </summary>
		public string Title { get; set; }
		#endregion
	}
}
