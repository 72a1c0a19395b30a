/*
 * Runs a dedicated thread with its own WPF Dispatcher loop, so other threads can queue work on it
 * and wait for that work through Invoke. The constructor starts the thread. The thread posts a
 * Send-priority callback that signals workerThreadStarted once the dispatcher is pumping. The
 * Dispatcher property and Close both wait for that signal before using the dispatcher. Close shuts
 * the dispatcher down, joins the thread and disposes the wait handle.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace Disc2Device.Helper
{
    /// Convenience class implementing a worker thread allowing "synchronous" calls 
    /// from other threadss.
    public class ThreadWithDispatcher
    {
        private Thread workerThread;
        private EventWaitHandle workerThreadStarted = new EventWaitHandle(false, EventResetMode.ManualReset);

        protected ThreadWithDispatcher(string name, ApartmentState state, ThreadPriority priority, bool isBackgroundThread)
        {
            workerThread = new Thread(WorkerThreadFunction);
            // workerThread.Name property may only be set once. 
            workerThread.Name = name; 
            workerThread.SetApartmentState(state);
            workerThread.Priority = priority;
            workerThread.IsBackground = isBackgroundThread;
            workerThread.Start();
        }

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get
            {
                // Copies the field to a local so that a concurrent Close, which sets the field to
                // null, can't cause a null reference here. If Close disposes the handle during
                // WaitOne, the ObjectDisposedException is swallowed.
                var waitHandle = workerThreadStarted;
                if (waitHandle != null)
                {
                    try
                    {
                        waitHandle.WaitOne();
                    }
                    catch (ObjectDisposedException)
                    {
                        // thread got disposed asynchronously, null should be ok in this case
                    }
                }
                // FromThread returns null when the thread has no dispatcher, and Invoke checks for
                // that.
                return System.Windows.Threading.Dispatcher.FromThread(workerThread);
            }
        }

        public Thread Thread { get { return workerThread; } }

        public void Invoke(Action method)
        {
            Invoke(DispatcherPriority.Normal, method);
        }

        /// <summary>
        /// dispatcher.Invoke blocks the caller until method has run on the worker thread. An
        /// exception thrown by method is rethrown to the caller.
        /// </summary>
        public void Invoke(DispatcherPriority priority, Action method)
        {
            System.Windows.Threading.Dispatcher dispatcher = Dispatcher;
            if (dispatcher != null)
                dispatcher.Invoke(priority, method);
        }

        private void WorkerThreadFunction()
        {
            // The callback is queued before Run starts and only runs once the loop is pumping. The
            // event therefore marks the point from which the Dispatcher exists and accepts work.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (workerThreadStarted != null)
                {
                    workerThreadStarted.Set();
                }
            }), DispatcherPriority.Send);
            System.Windows.Threading.Dispatcher.Run();
        }

        public void Close()
        {
            if (workerThreadStarted != null)
            {
                // Waits for startup first, so a Close called right after construction can't miss
                // the dispatcher and leave the thread running.
                workerThreadStarted.WaitOne();

                workerThreadStarted.Close();
                workerThreadStarted = null;
            }

            if (workerThread != null)
            {
                System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.FromThread(workerThread);
                if (dispatcher != null)
                {
                    // Join waits until Dispatcher.Run returns and the thread ends. Calling Close
                    // from the worker thread itself would therefore block forever.
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                    workerThread.Join();
                }

                workerThread = null;
            }
        }
    }

    /// Background thread with <see cref="Dispatcher"/>.
    public class BackgroundThreadWithDispatcher : ThreadWithDispatcher
    {
        /// <summary>
        /// Uses normal priority and IsBackground true, so this thread doesn't keep the process
        /// alive once the foreground threads end.
        /// </summary>
        public BackgroundThreadWithDispatcher(string name, ApartmentState state) : base(name, state, ThreadPriority.Normal, true) // background thread
        {
        }
    }
}
