/*
 * Holds per-user paths built from the AppData environment variable, a file-name validity check,
 * and a lookup of another application's installation path by its id. The paths are computed once,
 * in the static constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

using Ellemex.License;

using SolutionExplorerCLI;

namespace Disc2Device.Helper
{
    internal static class Utils
    {
        public const string APP_DATA_PATH = @"Ellemex\Ellemex 2017\Ellemex Disc2Device\";
        public const string ENV_APP_DATA = @"AppData";
        public const EllemexApplicationId ELLEMEX_RECODE_2015_APP_ID = EllemexApplicationId._NA_RECODE_2015;
        public const EllemexApplicationId ELLEMEX_RECODE_2016_APP_ID = EllemexApplicationId._NA_RECODE_2016;
        public const EllemexApplicationId ELLEMEX_RECODE_2017_APP_ID = EllemexApplicationId._NA_RECODE_2017;

        static Utils()
        {
            // If AppData is unset, Path.Combine throws here. The type initializer then fails, and
            // every later use of Utils throws TypeInitializationException.
            UserXmlPath = Path.Combine(Environment.GetEnvironmentVariable(ENV_APP_DATA), APP_DATA_PATH, @"Xml");
            UserSettingsPath = Path.Combine(Environment.GetEnvironmentVariable(ENV_APP_DATA), APP_DATA_PATH, "d2dsettings.xml");
        }

        public static string UserXmlPath { get; private set; }
        public static string UserSettingsPath { get; private set; }

        /// <summary>
        /// Returns false for null, empty, or any character from Path.GetInvalidFileNameChars, such
        /// as '/', '\\' or ':'. The name is checked as a single file-name segment, so any path
        /// separator makes it invalid.
        /// </summary>
        public static bool CheckValidFileSystemName(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidFileChars)
            {
                if (name.Contains(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the installation path only when the lookup object reports the application as
        /// installed and the path names a file that exists. An SEInternalErrorException or any
        /// failed check gives an empty string, while other exceptions propagate.
        /// </summary>
        public static string GetEllemexApplicationPath(EllemexApplicationId applicationID)
        {
            SolutionExplorer seInstance = null;

            try
            {
                seInstance = SEFactory.CreateSolutionExplorerInstance(155);

                if (seInstance != null && seInstance.IsInstalledApp((int)applicationID))
                {
                    ApplicationInstallationInfo appInfo = seInstance[(int)applicationID];
                    if (appInfo != null)
                    {
                        //Make sure that the application really exists on disk
                        string installationPath = appInfo.InstallationPath;
                        if (File.Exists(installationPath))
                        {
                            return installationPath;
                        }
                    }
                }
            }
            catch (SEInternalErrorException)
            {
            }

            return string.Empty;
        }
    }
}
