/*
 * Runs the WPF application's startup and shutdown. The constructor takes a per-user named mutex to
 * detect a second instance, and it records the main window handle once loading completes.
 * OnStartup either shuts a second instance down with a message, or installs crash logging,
 * rewrites string resources and signals _startupPassed. OnExit waits on that signal before
 * unsubscribing from power events, so exit handling cannot overtake a startup still in progress.
 * License objects are fetched by name from the policy's underlying object and come back null when
 * the lookup fails.
 */
using System;
using System.Windows.Interop;
using Microsoft.Win32;
using Disc2Device.Helper;
using Ellemex.Framework.Policy;
using Ellemex.License;
using Ellemex.Framework.Wpf;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Input;


namespace Disc2Device
{
    // http://msdn.microsoft.com/en-us/library/ms748948.aspx
    public partial class App : EllemexApplication
    {
        private readonly object sessionLock = new object();
        /// <summary>
        /// Filled by the Mutex constructor's createdNew output; false means a process of the same
        /// user already holds the mutex.
        /// </summary>
        private bool _isSingleInstance = true;
        private IntPtr _mainWindowHandle;
        private readonly string _instanceMutexName = "Disc2DeviceInstanceMutex";
        private readonly ManualResetEvent _startupPassed = new ManualResetEvent(false);
        private Mutex _mutex;
        private bool _startupFailed = false;

        public App()
            : base(new Ellemex11Policy(NeroAppId))
        {
            // The name includes the user name, so only instances under the same account conflict;
            // initiallyOwned is true, so the first process keeps the mutex until it exits.
            _mutex = new Mutex(true, _instanceMutexName + "." + Environment.UserName + ".N2017", out _isSingleInstance);
            // find out D2D window's handle so we can check if the application is running when install other Nero product
            Disc2Device.MainWindow.LoadingCompleted += (sender, e) =>
            {
                // Runs when MainWindow raises LoadingCompleted; the handle is read from
                // Application.Current.MainWindow at that moment.
                var windowHelper = new WindowInteropHelper(Application.Current.MainWindow);
                if( windowHelper != null )
                {
                    MainWindowHandle = windowHelper.Handle;
                }
            };
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        public bool IsStartupAllowed { get { return _isSingleInstance; } }

        public static EllemexApplicationId NeroAppId
        {
            get
            {
                return EllemexApplicationId.Disc2Device;
            }
        }

        public static App Current
        {
            get
            {
                // Null if the running application object is not an App.
                return Application.Current as App;
            }
        }

        // For features which are not wrapped in C#, we give developer a handle to access directly.
        public IEllemexApplication NeroApplication
        {
            get { return GetLicenseObject<IEllemexApplication>("NeroApplication"); }
        }

        public IntPtr MainWindowHandle
        {
            get { return _mainWindowHandle; }
            set
            {
                _mainWindowHandle = value;
            }
        }

        public IApplicationLicense License
        {
            get { return GetLicenseObject<IApplicationLicense>("ApplicationLicense"); }
        }

        private T GetLicenseObject<T>(string objectName) where T : class
        {
            // Stays null when the lookup throws or the returned object is not a T, so users of
            // NeroApplication and License must handle null.
            T ret = default(T);
            try
            {
                ret = ApplicationPolicy.GetUnderlyingObject(objectName) as T;
            }
            catch (Exception)
            {
                Logger.Error("Failed to retrieve License object");
            }
            return ret;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // This call is required for initializing Nero Framework
            base.OnStartup(e);
          
            // A second instance shows an error message padded with 30 spaces and shuts down before
            // _startupPassed is set.
            if (!IsStartupAllowed)
            {
                D2DMessageBox.ShowCloseNL(StringLoader.LoadString("idsErrApplicationRunning") + new String(' ', 30), false, null);
                Application.Current.Shutdown();
                return;
            }

            // Debugger will catch all unhandle exceptions instead of App.
            // Don't handle exception and forbid user to running the software when attaching through a debugger.
            if (!Debugger.IsAttached)
            {
                // Handlers are added only without a debugger; both just log, so the exception
                // still ends the process.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Application_DispatcherUnhandledException);
            }

            ResourceDictionary resource = Application.Current.Resources;
            // Appends a fixed build string to the version text once per startup.
            resource["Nero.Global.Version"] = resource["Nero.Global.Version"] + " Build 18.0.1.12";

            // Some strings need to be replaced at runtime because Resources doesn't support place holders
            ReplacePlaceHoldersInResources();

            SimpleLogger.Instance.WriteLine("Started", true);

            // Passing an empty string to the Win32 SetDllDirectory removes the current directory
            // from the DLL search order.
            Helper.NativeMethods.SetDllDirectory(string.Empty);

            // For special mode
            if (Keyboard.IsKeyDown(Key.RightCtrl) && Keyboard.IsKeyDown(Key.RightAlt))
            {
                // Holding right Ctrl and right Alt during startup stores a SpecialMode flag in
                // Properties for other code to read.
                Properties.Add("SpecialMode", true);
            }

            _startupPassed.Set();
        }

        protected override void OnStartupFailed(FrameworkException ex)
        {
            // Recorded before shutdown so OnExit does not wait on _startupPassed, which this path
            // never sets.
            _startupFailed = true;
            base.OnStartupFailed(ex);
            SimpleLogger.Instance.WriteLine("Startup failed", true);
            SimpleLogger.Instance.WriteException(ex);
            Application.Current.Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                GAnalyticsHelper.Instance.StopGATrack();

                // A second instance and a failed startup never set the event, so the wait applies
                // only when startup was allowed and did not fail.
                if (IsStartupAllowed && !_startupFailed)
                    _startupPassed.WaitOne();

                // Undoes the subscription made in the constructor.
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch (FrameworkException nfx)
            {
                // This exception is happened only if OnStartup() is not run successfully.
                Trace.TraceError("It might be a bug in NeroApplication. Framework exception:" + nfx);
            }
            catch (NullReferenceException nre)
            {
                Trace.TraceError("It might be a bug in NeroApplication. NullReference exception:" + nre);
            }

            base.OnExit(e);
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            SimpleLogger.Instance.WriteLine("= OnSessionEnding", true);
            base.OnSessionEnding(e);
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            SimpleLogger.Instance.WriteLine("= OnPowerModeChanged", true);
        }

        void ReplacePlaceHoldersInResources()
        {
            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
            {
                // Dictionaries without a Source are skipped; only those whose Source contains
                // Disc2DeviceStrings are rewritten.
                if (dictionary.Source == null)
                    continue;

                if (!dictionary.Source.ToString().Contains("Disc2DeviceStrings"))
                    continue;

                foreach (var key in dictionary.Keys)
                {
                    object value = dictionary[key];
                    // Only string values are rewritten, and keys matching ^Nero.Global are left as
                    // they are.
                    if ((key is string) && (value is string) && (!Regex.IsMatch((string)key, "^Nero.Global")))
                    {
                        dictionary[key] = ReplacePlaceHolder((string)value);
                    }
                }
            }
        }

        private string ReplacePlaceHolder(string s)
        {
            // Turns bracketed placeholders into string.Format slots: a name ending in an
            // underscore and one digit keeps that digit, e.g. [FILE_NAME_1] becomes {1}, while any
            // other name of capitals, digits, underscores or hyphens becomes {0}, e.g. [COUNT]
            // becomes {0}.
            var placeholderRegexWithPositionalArg = new Regex(@"\[[A-Z0-9_\-]+_([0-9])\]");
            var placeholderRegexWithoutPositionalArg = new Regex(@"\[[A-Z0-9_\-]+\]");

            // The positional pass must run first; otherwise the general pattern would also match
            // [FILE_NAME_1] and turn it into {0}.
            string result = placeholderRegexWithPositionalArg.Replace(s, "{$1}");
            result = placeholderRegexWithoutPositionalArg.Replace(result, "{0}");

            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            SimpleLogger.Instance.WriteException(e.Exception);
            // Leaving Handled false lets the exception continue after logging.
            e.Handled = false;
        }

        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; such an object reaches the logger as null.
            SimpleLogger.Instance.WriteException(e.ExceptionObject as Exception);
        }
    }
}
