using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the environment and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RuntimeRemover.Tests
{
    /// <summary>
    /// A Windows machine laid out in a temp folder: it is the working directory, and its folder
    /// "C:" serves as drive C:. The 32-bit Program Files, the desktop and the user's folders lie in
    /// it, and the registry holds no installed product at the start.
    /// </summary>
    public class Machine : IDisposable
    {
        public const string Uninstall_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string Components_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";

        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string working_directory = Environment.CurrentDirectory;

        public Machine()
        {
            Directory.CreateDirectory(Path.Combine(Root, "C:"));
            Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(Root, "pf86"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.CurrentDirectory = Root;
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall_key, false);
            Registry.LocalMachine.DeleteSubKeyTree(Components_key, false);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = working_directory;
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// A file of the machine; a path "C:\..." lies in the folder "C:".
        /// </summary>
        public string Make_file(string path, string text = "")
        {
            path = Path.Combine(Root, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A package made by msibuild with the tables that RuntimeRemover reads, and the given rows.
        /// </summary>
        public string Package(string name, params string[] inserts)
        {
            string path = Path.Combine(Root, name);
            string arguments = "\"" + path + "\"" +
                " -q \"CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `KeyPath` CHAR(72) PRIMARY KEY `Component`)\"" +
                " -q \"CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL PRIMARY KEY `File`)\"" +
                " -q \"CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL PRIMARY KEY `Directory`)\"" +
                " -q \"CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` SHORT NOT NULL, `Key` CHAR(255) NOT NULL, `Name` CHAR(255), `Value` CHAR(255), `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)\"" +
                " -q \"CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL PRIMARY KEY `Feature`)\"";
            foreach (string insert in inserts)
            {
                arguments += " -q \"" + insert + "\"";
            }
            Run("msibuild", arguments);
            return path;
        }

        /// <summary>
        /// Registers an installed product as the Windows Installer leaves it, and its components:
        /// pairs of component code and key path.
        /// </summary>
        public void Install_product(string code, string name, string publisher, string version, string install_location, string package, params string[] components)
        {
            string key = @"HKEY_LOCAL_MACHINE\" + Uninstall_key + "\\" + code;
            Registry.SetValue(key, "WindowsInstaller", 1, RegistryValueKind.DWord);
            Registry.SetValue(key, "DisplayName", name);
            Registry.SetValue(key, "DisplayVersion", version);
            Registry.SetValue(key, "Publisher", publisher);
            Registry.SetValue(key, "InstallDate", "20260301");
            Registry.SetValue(key, "InstallLocation", install_location);
            Registry.SetValue(key, "Language", "1031");
            Registry.SetValue(key, "LocalPackage", package);
            Registry.SetValue(key, "PackageName", Path.GetFileName(package));
            for (int i = 0; i < components.Length; i += 2)
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Components_key + "\\" + components[i], code, components[i + 1]);
            }
        }

        /// <summary>
        /// The Download Assistant in the 32-bit Program Files, with an uninstaller script.
        /// </summary>
        public string Install_download_assistant(string version, string uninstaller)
        {
            string folder = Path.Combine(Root, "pf86", "Cytador", "Download Assistant");
            Make_file(Path.Combine(folder, "Cytador Download Assistant.exe"));
            Make_file(Path.Combine(folder, "Installer.ini"), "[Installer]\nSTR:" + version + "\n");
            string script = Make_file(Path.Combine(folder, "Uninstaller", "Uninstall Cytador Download Assistant.exe"), uninstaller);
            Run("chmod", "+x \"" + script + "\"");
            return folder;
        }

        /// <summary>
        /// The stand-in for the Download Assistant's uninstaller, from stubs/.
        /// </summary>
        public static string Uninstaller_stand_in
        {
            get { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download-assistant-uninstaller.sh")); }
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
