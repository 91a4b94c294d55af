/*
 * Builds .msi packages and registry entries through the Machine fixture and checks what
 * MSIInstallation reads from them. The tests cover names and product details, components and
 * features, and removal limited by publisher. They also cover the files found by following each
 * component's key path, whether that path names a file or a registry key.
 */
using System.IO;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace RuntimeRemover.Tests
{
    public class MSIInstallationTests : Machine
    {
        private const string Code = "{12345678-ABCD-EF01-2345-6789ABCDEF01}";

        [Fact]
        public void Details_come_from_the_registry_and_the_cached_package()
        {
            string package = Package("details.msi",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `KeyPath`) VALUES ('Core', '{A1000000-0000-0000-0000-000000000001}', 'TARGETDIR', 'core.dll')",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `KeyPath`) VALUES ('Help', '{A1000000-0000-0000-0000-000000000002}', 'TARGETDIR', 'help.chm')",
                "INSERT INTO `Feature` (`Feature`) VALUES ('Main')",
                "INSERT INTO `Feature` (`Feature`) VALUES ('Docs')");
            Install_product(Code, "Cytador Runtime Core", "Cytador GmbH", "4.2.1", @"C:\Cytador\Core", package);
            MSIInstallation msi = new MSIInstallation(new ProductInstallation(Code));

            // Name drops the leading "Cytador " from the product name, and Name_and_version joins
            // name and version with two spaces.
            Assert.Equal("Runtime Core", msi.Name);
            Assert.Equal("Runtime Core  4.2.1", msi.Name_and_version);
            var info = msi.ProductinfoList;
            Assert.Equal("details.msi", info["Package Name"]);
            // The Version entry keeps a leading tab in the info list.
            Assert.Equal("\t4.2.1", info["Version"]);
            // The compressed GUID drops braces and dashes and reverses the first three groups
            // whole and each byte pair of the rest: 12345678 gives 87654321, ABCD gives DCBA, EF01
            // gives 10FE, 2345 gives 3254, and 6789ABCDEF01 gives 7698BADCFE10.
            Assert.Equal("87654321DCBA10FE32547698BADCFE10", info["Compressed Guid"]);
            Assert.Equal("1031 (german)", info["Language"]);
            Assert.Equal(package, info["Local cached"]);
            // Components come from the Component table of the cached package in no set order,
            // hence the sort.
            Assert.Equal(new[] { "Core", "Help" }, msi.Components.OrderBy(c => c).ToArray());
            // The two rows in the Feature table give two features.
            Assert.Equal(2, msi.FeatureList.Count);

            File.Delete(package);
            // ProductinfoList is read afresh, so the deleted cached package now shows with
            // trailing spaces and "missing!".
            Assert.Equal(package + "     missing!", msi.ProductinfoList["Local cached"]);
        }

        [Fact]
        public void Uninstall_removes_only_the_runtime_publishers_products()
        {
            string package = Package("runtime.msi");
            string file = Make_file(@"C:\Cytador\Runtime\run.dll");
            Install_product(Code, "Cytador Runtime", "Cytador GmbH", "1.0", @"C:\Cytador\Runtime", package,
                "{A2000000-0000-0000-0000-000000000001}", @"C:\Cytador\Runtime\run.dll");
            string other_code = "{22222222-ABCD-EF01-2345-6789ABCDEF01}";
            Install_product(other_code, "Other Tool", "Other Inc", "1.0", @"C:\Other", package);

            MSIInstallation runtime = new MSIInstallation(new ProductInstallation(Code));
            // Removal also deletes run.dll, the key-path file the product registered for its
            // component.
            Assert.True(runtime.Uninstall());
            Assert.False(runtime.Installed);
            Assert.False(File.Exists(file));
            // The product is gone: the installer's error 1605 gives false.
            Assert.False(runtime.Uninstall());

            MSIInstallation other = new MSIInstallation(new ProductInstallation(other_code));
            // A product of another publisher is refused: Uninstall gives false and the product
            // stays registered.
            Assert.False(other.Uninstall());
            Assert.True(other.Installed);
        }

        [Fact]
        public void InstalledFiles_follows_file_and_registry_key_paths()
        {
            const string tools = "{A3000000-0000-0000-0000-000000000001}";
            const string runtime = "{A3000000-0000-0000-0000-000000000002}";
            // Tools has a file as key path; Runtime has the Registry row RuntimeReg, so its folder
            // must come from the Directory table. That table runs RUNTIME under MERGED under
            // CYTADOR under ProgramFilesFolder. The "." entries add no segment, and the long name
            // after "|" and before ":" is used, giving Cytador\Runtime Files under the fixture's
            // pf86 folder.
            string package = Package("files.msi",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `KeyPath`) VALUES ('Tools', '" + tools + "', 'TOOLS', 'tool.exe')",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `KeyPath`) VALUES ('Runtime', '" + runtime + "', 'RUNTIME', 'RuntimeReg')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`) VALUES ('tool.exe', 'Tools', 'tool.exe')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`) VALUES ('helper.dll', 'Tools', 'HELPER~1.DLL|helper.dll')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`) VALUES ('runtime.dll', 'Runtime', 'runtime.dll')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`) VALUES ('engine.dll', 'Runtime', 'engine.dll')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('TARGETDIR', '', 'SourceDir')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('ProgramFilesFolder', 'TARGETDIR', '.')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('CYTADOR', 'ProgramFilesFolder', 'Cytador')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('MERGED', 'CYTADOR', '.')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('RUNTIME', 'MERGED', 'RUNTIM~1|Runtime Files:Source')",
                "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES ('RuntimeReg', 2, 'SOFTWARE\\Cytador\\Runtime', '', 'runtime.dll', 'Runtime')");
            Make_file(@"C:\Apps\Cytador\Tools\tool.exe");
            // helper.dll sits in a subfolder of the key path's folder and has a short|long name in
            // its File row, yet it is expected in the result.
            Make_file(@"C:\Apps\Cytador\Tools\bin\helper.dll");
            // stray.txt has no File row, so it must not be listed.
            Make_file(@"C:\Apps\Cytador\Tools\stray.txt");
            Make_file(Path.Combine(Root, "pf86", "Cytador", "Runtime Files", "runtime.dll"));
            Make_file(Path.Combine(Root, "pf86", "Cytador", "Runtime Files", "engine.dll"));
            // Creates the key that the Runtime key path names, so that path points at an existing
            // key.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cytador\Runtime", "", "installed");
            Install_product(Code, "Cytador Apps", "Cytador GmbH", "1.0", @"C:\Apps\Cytador", package,
                tools, @"C:\Apps\Cytador\Tools\tool.exe", runtime, @"02:\SOFTWARE\Cytador\Runtime");

            var files = new MSIInstallation(new ProductInstallation(Code)).InstalledFiles(null);

            // Only file names are compared, after sorting, so neither the folder nor the order of
            // finding matters.
            Assert.Equal(new[] { "engine.dll", "helper.dll", "runtime.dll", "tool.exe" }, files.Select(Path.GetFileName).OrderBy(f => f).ToArray());
        }
    }
}
