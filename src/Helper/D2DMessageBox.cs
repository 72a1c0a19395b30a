/*
 * Wraps the framework message box in static helpers that each build a StandardD2DMessageBox with a
 * fixed set of button text keys and ids, show it, and, where a choice is asked, turn the returned
 * id into a bool. Methods ending in NL take the message text as it is. Their siblings take a
 * resource key, resolve it with LoadString and forward to the NL form. GetParentWindow picks the
 * owner for every box. The damaged-items box is a separate dialog that logs each entry before
 * showing it modally.
 */
using Disc2Device.Dialogs;
using Ellemex.Framework.UXLibrary;
using Ellemex.Framework.UXLibrary.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace Disc2Device.Helper
{
    class D2DMessageBox
    {
        /// <summary>
        /// The title comes from the error resource when forError is set and from the
        /// application-name resource otherwise. Each button key is used twice: as the button's Name
        /// and, through StringLoader, as its caption. The button's Tag holds the id passed with
        /// that key. defaultButton decides which button gets IsDefault: 0 for the first, 1 for the
        /// second, and any other value for neither.
        /// </summary>
        private class StandardD2DMessageBox : Ellemex.Framework.UXLibrary.MessageBox
        {
            public StandardD2DMessageBox(Window parent, string message, bool showIcon, string buttonTextKey1, PredefinedButtonId id1 = PredefinedButtonId.OkayButton, string buttonTextKey2 = null, PredefinedButtonId id2 = PredefinedButtonId.CancelButton, int defaultButton = 0, bool forError = false)
                : base(message, forError ? StringLoader.LoadString("idsErr") : StringLoader.LoadString("idsAppName"))
            {
                Owner = GetParentWindow(parent);

                // The icon is set only on request, and the same cancel image is used for every box
                // that asks for one.
                if (showIcon)
                {
                    Icon = new BitmapImage(new Uri(@"/D2D;Component/Resources/Icons/Cancel_24px.png", UriKind.Relative));
                }

                Button buttonOne = null;
                Button buttonTwo = null;

                if (buttonTextKey1 != null)
                {
                    buttonOne = new Button()
                    {
                        Name = buttonTextKey1,
                        Tag = id1,
                        Content = StringLoader.LoadString(buttonTextKey1),
                        IsDefault = defaultButton == 0
                    };
                }

                if (buttonTextKey2 != null)
                {
                    buttonTwo = new Button()
                    {
                        Name = buttonTextKey2,
                        Tag = id2,
                        Content = StringLoader.LoadString(buttonTextKey2),
                        IsDefault = defaultButton == 1
                    };
                }

                // UserButtons is assigned only when a first key was given; otherwise it is left
                // unassigned here. The return below keeps the two-button array from being
                // overwritten by the one-button assignment.
                if (buttonOne != null)
                {
                    if (buttonTwo != null)
                    {
                        UserButtons = new ButtonBase[] { buttonOne, buttonTwo };
                        return;
                    }
                    UserButtons = new ButtonBase[] { buttonOne };
                }
            }
        }

        /// <summary>
        /// An explicit parent always wins. Otherwise the main window is used only when it exists
        /// and is visible, so a hidden main window never owns a box. Null leaves the box without an
        /// owner.
        /// </summary>
        private static Window GetParentWindow(Window parent)
        {
            if (parent != null)
            {
                return parent;
            }

            if (Ellemex.Framework.Wpf.EllemexApplication.CurrentApp.MainWindow != null &&
                Ellemex.Framework.Wpf.EllemexApplication.CurrentApp.MainWindow.IsVisible)
            {
                return Ellemex.Framework.Wpf.EllemexApplication.CurrentApp.MainWindow;
            }

            return null;
        }

        /// <summary>
        /// Shows a single Close button. The value returned by Show is discarded, so the caller
        /// can't tell how the box was closed.
        /// </summary>
        public static void ShowCloseNL(string message, bool showIcon = false, Window parent = null)
        {
            new StandardD2DMessageBox(parent, message, showIcon, "idsClose").Show();
        }

        public static void ShowClose(string messageKey, bool showIcon = false, Window parent = null)
        {
            ShowCloseNL(messageKey.LoadString(), showIcon, parent);
        }

        /// <summary>
        /// Shows a single Exit Program button with the OkayButton id. forError switches the title
        /// to the error resource. What happens afterwards is up to the caller.
        /// </summary>
        public static void ShowExitProgramNL(string message, bool showIcon = false, Window parent = null, bool forError = false)
        {
            new StandardD2DMessageBox(parent, message, showIcon, "idsExitProgram", PredefinedButtonId.OkayButton, null, PredefinedButtonId.CancelButton, 0, forError).Show();
        }

        public static void ShowExitProgram(string messageKey, bool showIcon = false, Window parent = null, bool forError = false)
        {
            ShowExitProgramNL(messageKey.LoadString(), showIcon, parent, forError);
        }

        /// <summary>
        /// Yes is the first button and No is the second. Because defaultButton is 1, No is the
        /// default, so pressing Enter answers No. The result is true only when Show returns
        /// YesButton, so any other way of closing the box counts as No.
        /// </summary>
        public static bool ShowYesNoNL(string message, bool showIcon = false, Window parent = null)
        {
            return (new StandardD2DMessageBox(parent, message, showIcon, "idsYes", PredefinedButtonId.YesButton, "idsNo", PredefinedButtonId.NoButton, 1).Show() == PredefinedButtonId.YesButton);
        }

        public static bool ShowYesNo(string messageKey, bool showIcon = false, Window parent = null)
        {
            return ShowYesNoNL(messageKey.LoadString(), showIcon, parent);
        }

        /// <summary>
        /// Try Again reuses the YesButton id and Cancel reuses NoButton. Here the first button, Try
        /// Again, is the default. The result is true only for Try Again.
        /// </summary>
        public static bool ShowTryagainCancelNL(string message, bool showIcon = false, Window parent = null)
        {
            return (new StandardD2DMessageBox(parent, message, showIcon, "idsTryAgain", PredefinedButtonId.YesButton, "idsCancel", PredefinedButtonId.NoButton, 0).Show() == PredefinedButtonId.YesButton);
        }

        public static bool ShowTryagainCancel(string messageKey, bool showIcon = false, Window parent = null)
        {
            return ShowTryagainCancelNL(messageKey.LoadString(), showIcon, parent);
        }

        /// <summary>
        /// Shows a message box with a list of damaged items.
        /// </summary>
        /// <param name="message">main message of the message box</param>
        /// <param name="damagedItemDescList">damaged items list</param>
        /// <param name="parent">parent window</param>
        public static void ShowDamagedItemsMB(string message, List<string> damagedItemDescList, Window parent = null)
        {
            // Count is read first, so a null list throws before any box is built. Each item is
            // logged between pipes so that leading or trailing spaces can be seen in the log.
            SimpleLogger.Instance.WriteLine(string.Format("ShowDamagedItemsMB: {0} items", damagedItemDescList.Count), true);
            DamagedSourceItemMB messageBox = new DamagedSourceItemMB(message, GetParentWindow(parent));
            foreach (string item in damagedItemDescList)
            {
                SimpleLogger.Instance.WriteLine(string.Format("  |{0}|", item), true);
                messageBox.AddDamagedItem(item);
            }
            // ShowDialog blocks until the dialog closes, and its result is ignored.
            messageBox.ShowDialog();
        }
    }
}
