// Stand-in for the maker's installed-applications registry (SolutionExplorerCLI); see README.
// It knows no installed application.
using System;

namespace SolutionExplorerCLI
{
    public static class SEFactory
    {
        public static SolutionExplorer CreateSolutionExplorerInstance(int version) => new SolutionExplorer();
    }

    public class SolutionExplorer
    {
        public bool IsInstalledApp(int applicationId) => false;

        public ApplicationInstallationInfo this[int applicationId] => null;
    }

    public class ApplicationInstallationInfo
    {
        public string InstallationPath { get; set; }
    }

    public class SEInternalErrorException : Exception
    {
    }
}
