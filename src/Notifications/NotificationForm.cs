using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace Korero.Notifications
{
    /// <summary>
    /// The toast popup: a borderless, top-most window of one fixed size, kept out of the taskbar,
    /// that shows a title and a message and closes itself after its timeout.
    /// </summary>
    public class NotificationForm : Form
    {
        #region Fields

        private readonly Timer _closeTimer;
        private readonly UnmanagedMemoryStream _sound;
        private readonly Action _action;

        #endregion

        #region Public constructors

        /// <summary>
        /// Initializes an empty popup of the fixed size; NotificationManager measures it to count
        /// the slots.
        /// </summary>
        public NotificationForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(300, 80);
        }

        /// <summary>
        /// Initializes the popup for slot <paramref name="index" />, closing itself
        /// <paramref name="timeout" /> milliseconds after it is shown.
        /// </summary>
        public NotificationForm(int index, string title, string message, int timeout)
            : this()
        {
            Index = index;

            var messageLabel = new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
            var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 8, 0), Font = new Font(Font, FontStyle.Bold) };
            Controls.Add(messageLabel);
            Controls.Add(titleLabel);
            messageLabel.Click += NotificationForm_Click;
            titleLabel.Click += NotificationForm_Click;
            Click += NotificationForm_Click;

            _closeTimer = new Timer { Interval = timeout };
            _closeTimer.Tick += (sender, e) => Close();
        }

        /// <summary>
        /// Initializes the popup with a sound that plays when it is shown.
        /// </summary>
        public NotificationForm(int index, string title, string message, int timeout, UnmanagedMemoryStream sound)
            : this(index, title, message, timeout)
        {
            _sound = sound;
        }

        /// <summary>
        /// Initializes the popup with a sound and an action that a click on it runs.
        /// </summary>
        public NotificationForm(int index, string title, string message, int timeout, UnmanagedMemoryStream sound, Action action)
            : this(index, title, message, timeout, sound)
        {
            _action = action;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the slot this popup holds in the stack.
        /// </summary>
        public int Index { get; }

        #endregion

        #region Public methods

        /// <summary>
        /// Moves the popup's top-left corner to the given screen point.
        /// </summary>
        public void UpdateLocation(int x, int y)
        {
            Location = new Point(x, y);
        }

        #endregion

        #region Protected methods

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_sound != null)
            {
                // Play returns at once; PlaySync would hold the UI thread.
                new SoundPlayer(_sound).Play();
            }
            _closeTimer?.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _closeTimer?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        private void NotificationForm_Click(object sender, EventArgs e)
        {
            _action?.Invoke();
            Close();
        }

        #endregion
    }
}
