/*
 * Stacks notification popups in the bottom-right corner of the working area of the screen that
 * contains point (0,0), one popup per fixed vertical slot. A slot list, sized to how many popup
 * heights fit, is rebuilt at construction and on every display settings change. Each
 * ShowNotification overload queues work on the given scheduler that takes the lowest free slot,
 * positions the form by slot index and shows it, and the Closing handler frees that slot again.
 * When no slot is free the request is dropped, and Dispose only unsubscribes from the display
 * event.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Korero.Notifications
{
    /// <summary>
    /// Notification Manager Class
    /// </summary>
    public class NotificationManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Scheduler that every ShowNotification body runs on, so the forms are created and shown
        /// wherever this scheduler executes work rather than on the caller's thread.
        /// </summary>
        private readonly TaskScheduler _uiScheduler;
        /// <summary>
        /// One entry per vertical slot: null marks a free slot, otherwise it holds the form
        /// occupying it. Its length is set only by UpdateScreenResolution.
        /// </summary>
        private List<NotificationForm> _notificationList;
        private Rectangle _screenWorkingArea;

        #endregion

        #region Public constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationManager" />
        ///     class.
        /// 
        ///     Use this constructor whenever calling ShowNotification from a UI thread.
        /// </summary>
        public NotificationManager(TaskScheduler uiScheduler)
            : this()
        {
            // Assigned after the chained private constructor has already built the slot list and
            // subscribed to display changes.
            _uiScheduler = uiScheduler;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationManager" /> class.
        /// </summary>
        private NotificationManager()
        {
            UpdateScreenResolution();
            // The static SystemEvents event keeps a reference to this manager until Dispose
            // removes the handler.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Stops listening for display settings changes.
        /// </summary>
        public void Dispose()
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        }
        #endregion

        #region Private methods

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            UpdateScreenResolution();
        }

        private void NotificationForm_Closing(object sender, CancelEventArgs e)
        {
            var frm = (NotificationForm)sender;
            // Unhooked so the closed form no longer refers back to this manager.
            frm.Closing -= NotificationForm_Closing;
            // Frees this form's slot so the next popup can reuse it, unless the list was rebuilt
            // since and the slot is gone or belongs to another popup.
            if (frm.Index < _notificationList.Count && _notificationList[frm.Index] == frm)
                _notificationList[frm.Index] = null;
        }

        public void UpdateScreenResolution()
        {
            // A fresh list is built, so slots held by open popups are forgotten, and a later
            // Closing from one of them leaves this new list alone.
            _notificationList = new List<NotificationForm>();
            // The working area excludes docked bars such as the taskbar.
            _screenWorkingArea = Screen.GetWorkingArea(new Point(0, 0));
            // A throwaway form is created only to read the popup height and is disposed straight
            // away.
            using (var sizingForm = new NotificationForm())
            {
                // Integer division drops any partial slot: a Bottom of 1040 and a height of 100
                // give 10 slots, indices 0 to 9.
                var maxNotifications = _screenWorkingArea.Bottom / sizingForm.Height;
                foreach (var ctr in Enumerable.Range(0, maxNotifications))
                {
                    _notificationList.Add(null);
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Show notification popup.
        /// </summary>
        public void ShowNotification(string title, string message, int timeout)
        {
            // Runs as a task on _uiScheduler, so this method returns before the popup exists.
            Task.Factory.StartNew(() =>
            {
                // The lowest free slot wins, so new popups fill gaps left by closed ones before
                // stacking higher.
                var index = _notificationList.FindIndex(item => item == null);

                // With every slot taken the notification is discarded, not queued.
                if (index == -1)
                    return;

                var frmNotification = new NotificationForm(index, title, message, timeout);
                _notificationList[index] = frmNotification;

                var xLocation = (_screenWorkingArea.Right - frmNotification.Width);
                // Slot 0 sits flush with the bottom edge: with Bottom 1040 and height 100, slot 0
                // gets y 940 and slot 2 gets y 740.
                var yLocation = (_screenWorkingArea.Bottom - ((index + 1) * frmNotification.Height));

                frmNotification.UpdateLocation(xLocation, yLocation);
                // Closing this form frees its slot through NotificationForm_Closing.
                frmNotification.Closing += NotificationForm_Closing;
                frmNotification.Show();
            }, CancellationToken.None, TaskCreationOptions.None, _uiScheduler);
        }

        /// <summary>
        /// Same slot and placement flow as the first overload, with the sound stream also handed to
        /// the form.
        /// </summary>
        public void ShowNotification(string title, string message, UnmanagedMemoryStream sound, int timeout)
        {
            Task.Factory.StartNew(() =>
            {
                var index = _notificationList.FindIndex(item => item == null);

                if (index == -1)
                    return;

                var frmNotification = new NotificationForm(index, title, message, timeout, sound);
                _notificationList[index] = frmNotification;

                var xLocation = (_screenWorkingArea.Right - frmNotification.Width);
                var yLocation = (_screenWorkingArea.Bottom - ((index + 1) * frmNotification.Height));

                frmNotification.UpdateLocation(xLocation, yLocation);
                frmNotification.Closing += NotificationForm_Closing;
                frmNotification.Show();
            }, CancellationToken.None, TaskCreationOptions.None, _uiScheduler);
        }
        /// <summary>
        /// Same flow again, with both the sound stream and the action handed to the form.
        /// </summary>
        public void ShowNotification(string title, string message, UnmanagedMemoryStream sound, int timeout, Action action)
        {
            Task.Factory.StartNew(() =>
            {
                var index = _notificationList.FindIndex(item => item == null);

                if (index == -1)
                    return;

                var frmNotification = new NotificationForm(index, title, message, timeout, sound, action);
                _notificationList[index] = frmNotification;

                var xLocation = (_screenWorkingArea.Right - frmNotification.Width);
                var yLocation = (_screenWorkingArea.Bottom - ((index + 1) * frmNotification.Height));

                frmNotification.UpdateLocation(xLocation, yLocation);
                frmNotification.Closing += NotificationForm_Closing;
                frmNotification.Show();
            }, CancellationToken.None, TaskCreationOptions.None, _uiScheduler);
        }
        #endregion
    }
}
