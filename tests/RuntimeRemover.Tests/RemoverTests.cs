/*
 * Checks which installations Remover finds and in what order. It checks that Get_installed_files
 * removes the given packages while reporting each one and the running percent. It also checks that
 * Copy_info packs the log and the download assistant's logs and config into a zip on the fixture's
 * Desktop. After that, the temporary log folder made by the Remover constructor must be gone.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace RuntimeRemover.Tests
{
    /// <summary>
    /// Remover as RunSilent drives it.
    /// </summary>
    public class RemoverTests : Machine
    {
        private const string Runtime_code = "{B1000000-0000-0000-0000-000000000001}";

        /// <summary>
        /// Lists the temporary folders that hold a Cytador Runtime Remover Log Files subfolder;
        /// comparing the lists from before and after shows the one Remover made and that Copy_info
        /// removed it.
        /// </summary>
        private static string[] Temp_folders()
        {
            return Directory.GetDirectories(Path.GetTempPath()).Where(d => Directory.Exists(Path.Combine(d, "Cytador Runtime Remover Log Files"))).ToArray();
        }

        private static string Entry_text(ZipArchive zip, string name)
        {
            // Backslashes become forward slashes so entries match whichever separator the zip was
            // written with; Single fails if the entry is missing or duplicated.
            using (StreamReader reader = new StreamReader(zip.Entries.Single(e => e.FullName.Replace('\\', '/') == name).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Finds_the_runtime_publishers_products_sorted_then_the_Download_Assistant()
        {
            string package = Package("any.msi");
            Install_product("{B1000000-0000-0000-0000-000000000002}", "Cytador Runtime Zeta", "Cytador GmbH", "2.0.1", @"C:\Zeta", package);
            Install_product(Runtime_code, "Alpha Tools", "Ralleria Ltd", "1.5", @"C:\Alpha", package);
            Install_product("{B1000000-0000-0000-0000-000000000003}", "Beta Editor", "Other Inc", "3.0", @"C:\Beta", package);
            Install_product("{B1000000-0000-0000-0000-000000000004}", "Cytador Runtime Mid", "CYTADOR", "1.0", @"C:\Mid", package);
            Install_download_assistant("3.4.5", Uninstaller_stand_in);

            // Ralleria Ltd and the upper-case CYTADOR count as runtime publishers, while Other Inc
            // is left out. The MSI products are sorted by their shown name, so Alpha Tools comes
            // before Runtime Mid before Runtime Zeta, and the download assistant comes last.
            Assert.Equal(new[] { "Alpha Tools  1.5", "Runtime Mid  1.0", "Runtime Zeta  2.0.1", "Download Assistent  3.4.5" },
                new Remover().CyromexInstallations.Select(p => p.Name_and_version).ToArray());
        }

        [Fact]
        public void Removes_the_packages_and_logs_their_files()
        {
            string package = Package("runtime.msi",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `KeyPath`) VALUES ('Core', '{B2000000-0000-0000-0000-000000000001}', 'TARGETDIR', 'core.dll')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`) VALUES ('core.dll', 'Core', 'core.dll')");
            Make_file(@"C:\Cytador\Runtime\core.dll");
            Install_product(Runtime_code, "Cytador Runtime", "Cytador GmbH", "1.0", @"C:\Cytador\Runtime", package,
                "{B2000000-0000-0000-0000-000000000001}", @"C:\Cytador\Runtime\core.dll");
            string sda_folder = Install_download_assistant("3.4.5", Uninstaller_stand_in);
            string config = Make_file(@"config/cytador-download-assistant/application.properties", "port=1");

            Remover remover = new Remover();
            List<string> uninstalling = new List<string>();
            List<int> percents = new List<int>();
            remover.NextPackageUninstall += package_in_work =>
            {
                // Each package is reported before its removal, while it is still installed.
                uninstalling.Add(package_in_work.Name + (package_in_work.Installed ? " installed" : " gone"));
                // The package's own events get handlers, as MainWindow adds them.
                if (package_in_work is MSIInstallation)
                {
                    ((MSIInstallation)package_in_work).NewMsiMessage += message => { };
                    ((MSIInstallation)package_in_work).MsiProgessUpdate += message => { };
                }
                else
                {
                    ((SDAInstallation)package_in_work).NewMsiMessage += message => { };
                }
            };
            remover.ProgessUpdate += percents.Add;
            string target = remover.Get_installed_files(remover.CyromexInstallations, true);

            Assert.Equal(new[] { "Runtime installed", "Download Assistent installed" }, uninstalling);
            // With two packages, each finished one adds 100 / 2 = 50 to the percent.
            Assert.Equal(new[] { 50, 100 }, percents);
            Assert.False(new ProductInstallation(Runtime_code).IsInstalled);
            Assert.False(Directory.Exists(sda_folder));
            // The true passed to Get_installed_files also deletes the download assistant's config
            // file.
            Assert.False(File.Exists(config));

            Assert.True(remover.Copy_info());
            using (ZipArchive zip = ZipFile.OpenRead(target))
            {
                string log = Entry_text(zip, "RuntimeRemover.log");
                Assert.Contains("C:/Cytador/Runtime/core.dll", log.Replace('\\', '/'));
                Assert.Contains("deleted config file", log);
                // The config file was collected before it was deleted.
                Assert.Equal("port=1", Entry_text(zip, "SDA/application.properties"));
            }
        }

        [Fact]
        public void Collects_the_log_and_the_runtime_files_into_the_zip()
        {
            Make_file(@"data/Cytador Download Assistant/logs/sda.log", "download log");
            string config = Make_file(@"config/cytador-download-assistant/application.properties", "port=1");
            string[] before = Temp_folders();

            Remover remover = new Remover();
            // Constructing a Remover already makes exactly one temporary log folder.
            Assert.Single(Temp_folders().Except(before));
            // An empty list with false removes nothing, so the config file stays.
            string target = remover.Get_installed_files(new List<ICyromexInstall>(), false);
            Assert.True(File.Exists(config));
            Assert.True(remover.Copy_info());

            // The zip lands in the fixture's Desktop folder.
            Assert.Equal(Path.Combine(Root, "Desktop"), Path.GetDirectoryName(target));
            using (ZipArchive zip = ZipFile.OpenRead(target))
            {
                // The line written after Compress is in the zip's log.
                Assert.Contains("zip file: " + target, Entry_text(zip, "RuntimeRemover.log"));
                Assert.Equal("download log", Entry_text(zip, "SDA/sda.log"));
                Assert.Equal("port=1", Entry_text(zip, "SDA/application.properties"));
            }
            // Copy_info has taken away the temporary log folder the constructor created.
            Assert.Empty(Temp_folders().Except(before));
        }
    }
}
