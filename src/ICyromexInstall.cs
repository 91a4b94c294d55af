using System.Collections.Generic;

namespace RuntimeRemover
{
    public delegate void msiMessage(string message);
    public delegate void msiProgress(string message);
    public delegate void currentPackageUninstall(ICyromexInstall package);
    public delegate void progress(int percent);
    public delegate void progressReady(string target);

    /// <summary>
    /// An installed runtime package that Remover can list and remove.
    /// </summary>
    public interface ICyromexInstall
    {
        string Name { get; }

        string Name_and_version { get; }

        bool Installed { get; }

        bool IsUninstallable { get; }

        /// <param name="o">the BackgroundWorker that reports progress, or null</param>
        List<string> InstalledFiles(object o);

        bool Uninstall();
    }
}
