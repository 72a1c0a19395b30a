// Stand-in for the maker's application framework (Ellemex.Framework.Wpf, .Policy, .Wpf.UI); see README.
// The policy hands out the refusing licence stand-in (License.cs).
using System;
using System.Diagnostics;
using System.Windows;
using Ellemex.Framework.Policy;
using Ellemex.License;

namespace Ellemex.Framework.Wpf
{
    public class FrameworkException : Exception
    {
        public FrameworkException(string message, Exception inner) : base(message, inner) { }
    }

    public static class Logger
    {
        public static void Error(string message)
        {
            Trace.TraceError(message);
        }
    }

    public class EllemexApplication : Application
    {
        public EllemexApplication(Ellemex11Policy policy)
        {
            ApplicationPolicy = policy;
        }

        public static EllemexApplication CurrentApp => Current as EllemexApplication;

        public string Name => ApplicationPolicy.ApplicationId.ToString();

        protected Ellemex11Policy ApplicationPolicy { get; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                ApplicationPolicy.Start();
            }
            catch (Exception ex)
            {
                OnStartupFailed(new FrameworkException("The application framework could not start.", ex));
            }
        }

        protected virtual void OnStartupFailed(FrameworkException ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }
}

namespace Ellemex.Framework.Policy
{
    public class Ellemex11Policy
    {
        private IApplicationLicense _license;
        private IEllemexApplication _application;

        public Ellemex11Policy(EllemexApplicationId applicationId)
        {
            ApplicationId = applicationId;
        }

        public EllemexApplicationId ApplicationId { get; }

        // Called by EllemexApplication.OnStartup; until then there are no objects to hand out.
        internal void Start()
        {
            _license = new RefusingLicense();
            _application = new RefusingApplication();
        }

        // "ApplicationLicense" gives the licence; the application object's key ends in
        // "Application" (App.xaml.cs asks with the product's own name for it).
        public object GetUnderlyingObject(string name)
        {
            if (name == "ApplicationLicense")
                return _license;
            if (name.EndsWith("Application", StringComparison.Ordinal))
                return _application;
            return null;
        }
    }
}

namespace Ellemex.Framework.Wpf.UI
{
    public static class WindowHelper
    {
        // Windows XP never gets a transparent window.
        public static bool GetAllowsTransparencyOnXP(DependencyObject obj) => false;
    }
}
