/*
 * Wraps an advertising session adapter that it creates for the app's main window and name, resets
 * it on construction, and shows its pending messages over the window that is active at that
 * moment. A lock on the instance guards the disposed flag and the session field. DisplayMessagesEx
 * takes a copy of the session reference under that lock and then works on the copy outside it, so
 * the lock is not held while a dialog is up. After Dispose, Reset does nothing and DisplayMessages
 * returns NoAdShown. Any result other than NoAdShown is logged along with the events that were
 * pending.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Ellemex.License;
using Elnolin.ShadowWindow;

namespace Disc2Device.Helper
{
    /// <summary>
    /// Class wraps infrastructure ops to deal with NeroLicenseSdk library
    /// </summary>
    public class AdvertisingSessionWrapper : IDisposable
    {
        /// <summary>
        /// Gets mode of session
        /// </summary>
        public EllemexAdverSessionMode SessionMode { get; private set; }

        /// <summary>
        /// Inits new instance of the class <see cref="AdvertisingSessionWrapper"/>.
        /// </summary>
        /// <param name="sessionMode">Session mode</param>
        public AdvertisingSessionWrapper(EllemexAdverSessionMode sessionMode = EllemexAdverSessionMode.EllemexAdverSessionWizard)
        {
            this.SessionMode = sessionMode;
            // The mode is stored before the session is built, and the adapter is tied to the
            // application's main window handle and name.
            this.session = new CAdvertisingSessionAdapter(App.Current.MainWindowHandle, App.Current.Name, sessionMode);
            // Clears the new session's events; disposed is still false here, so the reset always
            // runs.
            this.Reset();
        }

        /// <summary>
        /// Resets limitation events
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                // Once disposed, the session is null and resetting is skipped.
                if (!this.disposed && this.session != null)
                {
                    this.session.ResetSession();
                }
            }
        }

        /// <summary>
        /// Wraps the IAdvertisingSession.DisplayMessagesEx method trying to get the main window handle
        /// to show dialogs on right monitor if the app has multiple monitors
        /// </summary>
        /// <param name="replacementForPlaceHolder">Placeholder for nero advertising texts, if needed</param>
        /// <returns></returns>
        public DisplayMessagesResult DisplayMessages(string replacementForPlaceHolder = "")
        {
            lock (this)
            {
                if (this.disposed)
                {
                    // Quick exit; DisplayMessagesEx checks again, because Dispose can run between
                    // the two locks.
                    return DisplayMessagesResult.NoAdShown;
                }
            }

            // Starts as NoAdShown so a caller still gets that value if DisplayMessagesEx returns
            // early for a disposed or null session.
            var tempResult = DisplayMessagesResult.NoAdShown;
            this.DisplayMessagesEx(ref tempResult, replacementForPlaceHolder);
            return tempResult;
        }

        #region Private

        private IAdvertisingSession session;

        private void DisplayMessagesEx(ref DisplayMessagesResult messageResult, string replacementForPlaceHolder)
        {
            IAdvertisingSession localCopy;
            lock (this)
            {
                if (this.disposed)
                {
                    return;
                }

                // The rest of the method uses this copy without the lock.
                localCopy = this.session;
            }

            if (localCopy != null)
            {
                // Read before display so the log lists the events that were pending when the
                // dialog appeared.
                var events = localCopy.GetEventList();

                IntPtr wndHandleMainWindow = IntPtr.Zero;
                // WPF windows belong to the UI thread, so the lookup is dispatched there, with a
                // 200 ms limit; if it does not finish, the handle stays zero.
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    wndHandleMainWindow = Application.Current.FindActiveWindow().GetHandle();
                }), TimeSpan.FromMilliseconds(200));

                // The session's parent window is replaced only when an active window was found;
                // otherwise it keeps its current parent.
                if (IntPtr.Zero != wndHandleMainWindow)
                {
                    localCopy.ParentWindow = wndHandleMainWindow;
                }

                try
                {
                    localCopy.DisplayMessagesEx(ref messageResult, replacementForPlaceHolder);
                }
                catch (Exception)
                {
                    // Any exception counts as no dialog shown, so nothing is logged and the caller
                    // sees NoAdShown.
                    messageResult = DisplayMessagesResult.NoAdShown;
                }

                // Log limitations to file if ad was shown
                if (messageResult != DisplayMessagesResult.NoAdShown)
                {
                    SimpleLogger.Instance.WriteLine("License dialog was shown: " + messageResult, true);
                    if (events != null)
                    {
                        foreach (var limitation in events)
                        {
                            SimpleLogger.Instance.WriteLine(string.Format("  {0}: {1}", limitation.adverType, limitation.hLimName), true);
                        }
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;

        private void Dispose(bool releaseManagedResources)
        {
            lock (this)
            {
                if (this.disposed)
                {
                    return;
                }

                // The session is disposed and nulled only on the managed path, which is the only
                // path Dispose() uses; a second call returns at the flag check above.
                if (releaseManagedResources && this.session != null)
                {
                    this.session.Dispose();
                    this.session = null;
                }

                this.disposed = true;
            }
        }

        #endregion
    }
}
