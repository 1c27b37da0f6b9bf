/*
 * Runs NotificationManager on one shared STA thread with its own message loop, as a chat client
 * does. UiThread is a class fixture, so all tests share it; Run queues a function on that thread's
 * scheduler and blocks the test thread until it returns. The test's Dispose closes every popup
 * still open, so each test starts with an empty stack. The tests check where popups are placed,
 * that a slot is reused after a timeout, that a popup from before a display change frees no new
 * slot, and that a click runs the action.
 */
using Korero.Notifications;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Xunit;

namespace Korero.Tests
{
    /// <summary>
    /// A Windows Forms UI thread with a message loop of its own (under Xvfb), as a chat client
    /// has. Under Mono a second UI thread started after the first has ended hangs, so the
    /// tests share this one.
    /// </summary>
    public sealed class UiThread : IDisposable
    {
        private readonly Thread _thread;

        public UiThread()
        {
            // The event makes the constructor wait until Scheduler is set; without it Run could
            // start with a null scheduler.
            using (var ready = new ManualResetEventSlim())
            {
                _thread = new Thread(() =>
                {
                    // FromCurrentSynchronizationContext throws when the thread has no context, so
                    // the context must be installed first.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    Scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    ready.Set();
                    // With no form, this loop runs until ExitThread is called from Dispose.
                    Application.Run();
                });
                // Windows Forms needs a single-threaded apartment, and it must be set before
                // Start.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
                ready.Wait();
            }
        }

        public TaskScheduler Scheduler { get; private set; }

        public T Run<T>(Func<T> func)
        {
            // Result blocks the caller, so Run must not be called from the UI thread itself; an
            // exception in func comes back wrapped in an AggregateException.
            return Task.Factory.StartNew(func, CancellationToken.None, TaskCreationOptions.None, Scheduler).Result;
        }

        public void Dispose()
        {
            // ExitThread has to run on the UI thread to end its loop; Join then waits for that
            // thread to finish.
            Run(() => { Application.ExitThread(); return 0; });
            _thread.Join();
        }
    }

    /// <summary>
    /// Drives NotificationManager as a chat client does, from the UI thread's scheduler.
    /// </summary>
    public sealed class NotificationManagerTests : IClassFixture<UiThread>, IDisposable
    {
        private readonly UiThread _ui;

        public NotificationManagerTests(UiThread ui)
        {
            _ui = ui;
        }

        public void Dispose()
        {
            // Takes a snapshot of the list first, then closes each popup in its own Run on the UI
            // thread.
            Popups().ForEach(popup => _ui.Run(() => { popup.Close(); return 0; }));
        }

        private List<NotificationForm> Popups()
        {
            // Sorted by Index so tests can compare slot sequences directly.
            return _ui.Run(() => Application.OpenForms.OfType<NotificationForm>().OrderBy(popup => popup.Index).ToList());
        }

        [Fact]
        public void PopupsStackUpwardFromTheBottomRightAndTheOneTooManyIsDropped()
        {
            var manager = _ui.Run(() => new NotificationManager(_ui.Scheduler));
            var area = _ui.Run(() => Screen.GetWorkingArea(Point.Empty));
            // Working area bottom over popup height gives the slot count, e.g. 1040 / 80 = 13; the
            // loop below shows 14, one more than fits.
            var slots = _ui.Run(() => area.Bottom / new NotificationForm().Height);

            for (var i = 0; i <= slots; i++)
            {
                manager.ShowNotification("Title", "Message " + i, 60000);
            }

            var popups = Popups();
            // Only slots 0 to slots-1 must be open, so the extra popup is dropped.
            Assert.Equal(Enumerable.Range(0, slots), popups.Select(popup => popup.Index));
            // Slot i sits at the right edge, (i+1) heights above the bottom: with 1040 and 80,
            // slot 0 is at y 960 and slot 12 at y 0.
            Assert.All(popups, popup => Assert.Equal(
                new Point(area.Right - popup.Width, area.Bottom - (popup.Index + 1) * popup.Height),
                _ui.Run(() => popup.Location)));
        }

        [Fact]
        public void APopupClosesAfterItsTimeoutAndItsSlotIsTakenAgain()
        {
            var manager = _ui.Run(() => new NotificationManager(_ui.Scheduler));
            manager.ShowNotification("Stays", "Message", 60000);
            // Null sound and a 200 ms timeout, so this popup in slot 1 closes by itself.
            manager.ShowNotification("Goes", "Message", null, 200);
            Assert.Equal(2, Popups().Count);

            // Polls for up to ten seconds while the close timer ticks on the UI thread.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (Popups().Count > 1 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            manager.ShowNotification("Next", "Message", 60000);

            // "Stays" keeps slot 0 and "Next" must take the freed slot 1.
            Assert.Equal(new[] { 0, 1 }, Popups().Select(popup => popup.Index));
        }

        [Fact]
        public void APopupFromBeforeADisplayChangeFreesNoSlotOfTheNewStack()
        {
            var manager = _ui.Run(() => new NotificationManager(_ui.Scheduler));
            manager.ShowNotification("Before", "Message", 60000);
            var before = Assert.Single(Popups());
            _ui.Run(() => { manager.UpdateScreenResolution(); return 0; });
            manager.ShowNotification("After", "Message", 60000);
            // Closing the popup from the old stack must not free slot 0, which "After" now holds
            // in the new stack.
            _ui.Run(() => { before.Close(); return 0; });
            manager.ShowNotification("Next", "Message", 60000);

            // If that close had freed slot 0, "Next" would also get 0 and the sequence would be 0,
            // 0.
            Assert.Equal(new[] { 0, 1 }, Popups().Select(popup => popup.Index));
        }

        [Fact]
        public void AClickRunsTheActionAndClosesThePopup()
        {
            var manager = _ui.Run(() => new NotificationManager(_ui.Scheduler));
            var clicked = false;
            manager.ShowNotification("Title", "Message", null, 60000, () => clicked = true);
            var popup = Assert.Single(Popups());

            // OnClick is protected, so reflection raises the popup's Click as a real click would.
            _ui.Run(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(popup, new object[] { EventArgs.Empty }));

            Assert.True(clicked);
            Assert.Empty(Popups());
        }
    }
}
