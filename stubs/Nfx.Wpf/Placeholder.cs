namespace Ellemex.Framework.Wpf { public class EllemexApplication : System.Windows.Application { } }
