namespace Ellemex.Framework.UXLibrary.Controls { public class ToolWindow : System.Windows.Window { } }
