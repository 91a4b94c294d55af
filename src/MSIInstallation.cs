/*
 * Wraps one installed Windows Installer product so the tool can inspect it, list and copy its
 * files, and remove it. Read-only properties pull their data from the wrapped ProductInstallation,
 * the cached package in the Installer folder, and the registry. The file list is built in two
 * steps: installedFiles takes file names from the product's File table, then matches them against
 * files on disk found next to each component's key path, which checkComponentProduct and
 * gotKeypath resolve. Uninstall is allowed only for products whose publisher matches, and it feeds
 * installer messages to actionStartHandler, which passes them on through the NewMsiMessage and
 * MsiProgessUpdate events.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows;
using WixToolset.Dtf.WindowsInstaller;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;

namespace RuntimeRemover {

    /// <summary>
    /// Instances sort by their display Name through CompareTo, so a list of them can be ordered
    /// alphabetically.
    /// </summary>
    public class MSIInstallation : ICyromexInstall, IComparable{
        /// <summary>
        /// Message filter passed to Installer.SetExternalUI in Uninstall; only message types named
        /// here reach actionStartHandler.
        /// </summary>
        protected static InstallLogModes ilm = InstallLogModes.FatalExit | InstallLogModes.Error | InstallLogModes.Warning |
            InstallLogModes.User | InstallLogModes.Info | InstallLogModes.ResolveSource | InstallLogModes.OutOfDiskSpace |
            InstallLogModes.ActionStart | InstallLogModes.ActionData | InstallLogModes.CommonData | InstallLogModes.PropertyDump |
            InstallLogModes.Verbose | InstallLogModes.ExtraDebug | InstallLogModes.LogOnlyOnError;

        private ProductInstallation productInstallation;

        /// <summary>
        /// All members read from this ProductInstallation, so the wrapper reflects the product's
        /// state each time a property is read.
        /// </summary>
        public MSIInstallation(ProductInstallation productInstallation) {
            this.productInstallation = productInstallation;
        }

        public bool IsUninstallable {
            get { return IsCytadorInstalltion; }
        }

        /// <summary>
        /// Name of the installation.
        /// </summary>
        public string Name {
            get {
                // Every occurrence of "Cytador" is removed, case-sensitively, then the result is
                // trimmed, so "Cytador Runtime" becomes "Runtime".
                return productInstallation.ProductName.Replace("Cytador", "").Trim();
            }
        }

        /// <summary>
        /// Name of the installation and version.
        /// </summary>
        public string Name_and_version {
            get {
                // Joins the cleaned name and Version with two spaces; when no version is known,
                // the result ends in those two spaces.
                return productInstallation.ProductName.Replace("Cytador", "").Trim() + "  " + Version;
            }
        }

        private string compressedGuid {
            get {
                string[] parts = productInstallation.ProductCode.Replace("{","").Replace("}","").Split('-');
                // Needs at least five dash-separated groups, or the indexing throws. The first
                // three groups go through Util.ReverseString and the last two through
                // swapTwoChars, then everything is joined with no separators.
                return Util.ReverseString(parts[0])+Util.ReverseString(parts[1])+Util.ReverseString(parts[2])+ swapTwoChars(parts[3])+ swapTwoChars(parts[4]);
            }
        }

        /// <summary>
        /// Swaps the two characters of each pair, so "2345" becomes "3254". With an odd length the
        /// last character is dropped ("ABC" gives "BA"), and an empty group gives "".
        /// </summary>
        private string swapTwoChars(string group) {
            string newgroup = "";
            // Runs Length/2 times, one pass per complete pair.
            for (int i = 0; i <= group.Length/2-1; i++) {
                string twochars = group.Substring(i*2, 2);
                newgroup = newgroup + twochars.Substring(1, 1) + twochars.Substring(0, 1);
            }
            return newgroup;
        }


        /// <summary>
        /// Productcode
        /// </summary>
        public string ProductCode {
            get { return productInstallation.ProductCode; }
        }

        public string PackageName {
            get {
                // The package file name comes from the product's source list, not from the cached
                // local copy.
                return productInstallation.SourceList.PackageName;
            }
        }


        /// <summary>
        /// The publisher test ignores case because both sides are lower-cased, and either of the
        /// two substrings is enough. This decides IsUninstallable and whether Uninstall does
        /// anything.
        /// </summary>
        public bool IsCytadorInstalltion {
            get {
                if (productInstallation.Publisher.ToLower().Contains("cytador")) {
                    return true;
                }
                if (productInstallation.Publisher.ToLower().Contains("ralleria")) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// List of Product-infos as name-value-pairs.
        /// </summary>
        public Dictionary<string,string> ProductinfoList {
            get {
                // Dictionary.Add throws on a repeated key, so every key added below must stay
                // distinct.
                Dictionary<string,string> productInfo = new Dictionary<string, string>();

                productInfo.Add("Productname", productInstallation.ProductName);
                productInfo.Add("ProductCode", productInstallation.ProductCode);
                productInfo.Add("Package Name", productInstallation.SourceList.PackageName);

                // The version, install date and both install paths are only listed when a product
                // version is present.
                if (productInstallation.ProductVersion != null) {
                    productInfo.Add("Version", "\t" + productInstallation.ProductVersion.ToString());
                    productInfo.Add("InstallDate", productInstallation.InstallDate.ToLongDateString());
                    productInfo.Add("InstallLocation", productInstallation.InstallLocation);
                    productInfo.Add("InstallSource", productInstallation.InstallSource);
                }

                string cachedFile = productInstallation.LocalPackage;
                // The cached path is still shown when the file is absent, marked with a suffix so
                // it reads as missing.
                if (!LocalPackageExists) {
                    cachedFile = cachedFile + "     missing!";
                }
                productInfo.Add("Local cached", cachedFile);

                productInfo.Add("ProductId", productInstallation.ProductId);
                productInfo.Add("Publisher", productInstallation.Publisher);
                productInfo.Add("Company", productInstallation.RegCompany);
                productInfo.Add("Owner", productInstallation.RegOwner);

                if (productInstallation.UrlUpdateInfo != null) {
                    productInfo.Add("UrlUpdateInfo", productInstallation.UrlUpdateInfo.ToString());
                }
                productInfo.Add("UserContext", productInstallation.Context.ToString());
                // The reordered form of the product code, as built by compressedGuid.
                productInfo.Add("Compressed Guid", compressedGuid);

                productInfo.Add("UserSid", "\t" + username);
                // Shows the raw language code followed by its name from language, for example
                // "1033 (english)".
                productInfo.Add("Language", productInstallation.AdvertisedLanguage + " (" + language + ")");
                
                return productInfo;
            }
        }

        private string language {
            get {
                // Maps a few numeric language codes to names; any other code, including an empty
                // one, is returned unchanged.
                switch (productInstallation.AdvertisedLanguage) {
                    case "1033":
                        return "english";
                    case "3082":
                        return "spanish";
                    case "1036":
                        return "french";
                    case "1031":
                        return "german";
                    case "1040":
                        return "italian";
                    case "1041":
                        return "japanese";
                    case "2052":
                        return "chinese";
                    default:
                        return productInstallation.AdvertisedLanguage;
                }
            }
        }

        /// <summary>
        /// Version of the Installation
        /// </summary>
        public string Version {
            get {
                // A null version or one whose text is empty both give "", which callers such as
                // Name_and_version then print as nothing.
                if (productInstallation.ProductVersion == null || string.IsNullOrEmpty(productInstallation.ProductVersion.ToString())) {
                    return "";
                } else {
                    return productInstallation.ProductVersion.ToString();
                }
            }
        }

        /// <summary>
        /// List of installed FeatureInstallations
        /// </summary>
        public List<FeatureInstallation> FeatureList {
            // Copies the installer's feature enumeration into a new list, so callers can iterate
            // it more than once.
            get { return productInstallation.Features.ToList<FeatureInstallation>(); }
        }

        /// <summary>
        /// Uninstall quietly with silent UI
        /// </summary>
        public bool Uninstall() {
            // Products from other publishers are never touched; the call returns false without
            // contacting the installer.
            if (IsCytadorInstalltion) {
                // The external handler must be registered before ConfigureProduct so the
                // uninstall's messages reach actionStartHandler; the events it raises need
                // subscribers by then because they are invoked without a null check.
                Installer.SetExternalUI(new ExternalUIHandler(actionStartHandler), ilm);
                try {
                    Installer.SetInternalUI(InstallUIOptions.Silent);
                    // Install level 0 with InstallState.Absent and an empty command line asks the
                    // installer to remove the product. Only InstallerException is caught, so any
                    // other exception reaches the caller.
                    Installer.ConfigureProduct(productInstallation.ProductCode, 0, InstallState.Absent, "");
                    return true;
                }
                catch (InstallerException) {
                    // installer errors (e.g. 1605) are ignored
                    return false;
                }
            } else {
                return false;
            }
        }

        /// <summary>
        /// Cached copy of the package in C:\Windows\Installer exists.
        /// </summary>
        public bool LocalPackageExists {
            get {
                // File.Exists gives false for a null or empty path, so a product with no recorded
                // cache reads as missing.
                if (File.Exists(productInstallation.LocalPackage)) {
                    return true;
                } else {
                    return false;
                }
            }
        }
        public bool CopyValid {
            get {
                // Uses the same existence test as LocalPackageExists.
                if (File.Exists(productInstallation.LocalPackage)) {
                    return true;
                } else {
                    return false;
                }
            }
        }

        public bool Installed {
            get {
                if (productInstallation.IsInstalled) {
                    return true;
                } else {
                    return false;
                }
            }
        }

        private string username {
            get {
                // A product with no user SID, such as a per-machine install, shows an empty user.
                if (string.IsNullOrEmpty(productInstallation.UserSid)) {
                    return "";
                }
                try {
                    var sid = new SecurityIdentifier(productInstallation.UserSid);
                    var user = sid.Translate(typeof(NTAccount)).ToString();
                    return user.Substring(user.LastIndexOf('\\') + 1);
                } catch (Exception) {
                    // A SID that cannot be translated, for example an account that no longer
                    // exists, is shown in its raw form.
                    return productInstallation.UserSid;
                }
            }
        }

        public List<string> Components {
            get {
                // Opens a session on the installed product; it is closed once the names are
                // collected.
                var session = Installer.OpenProduct(productInstallation.ProductCode);
                List<string> compList = new List<string>();
                foreach (ComponentInfo info in session.Components) {
                    compList.Add(info.Name);
                }
                session.Close();
                return compList;
            }
        }

        public bool CopyFiles(string targetPath, object o) {
            // The same object serves as the progress target here and inside installedFiles, which
            // scans before any copying starts.
            List<string> installedFiles = this.installedFiles(o);
            BackgroundWorker worker = o as BackgroundWorker;
            float progress = 0;
            int max = installedFiles.Count;

            foreach (string path in installedFiles) {
                progress++;
                // resolveInstallPath turns each absolute source path into a relative one, so the
                // copy rebuilds the folder layout under targetPath.
                string targetFile = Path.Combine(targetPath, resolveInstallPath(path));

                if (!Directory.Exists(Path.GetDirectoryName(targetFile))) {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                }

                // Existing target files are never overwritten. The counter still moves for skipped
                // files, but progress is only reported after a copy.
                if (!File.Exists(targetFile)) {
                    File.Copy(path, targetFile, false);
                    // Percentage of files handled so far. With 200 files, the 50th gives 50 / (200
                    // / 100) = 25. It is capped at 100.
                    float p = progress / ((float)max / 100);
                    if (p > 100) {
                        p = 100;
                    }
                    if (worker != null) {
                        worker.ReportProgress((int)p);
                    }
                }
            }
            return true;
        }

        private List<ComponentInstallation> productComponents {
            get {
                List<ComponentInstallation> productComponentList = new List<ComponentInstallation>();
                if (LocalPackageExists) {
                    // Reads the component IDs straight from the cached package. A missing package
                    // or a failed query leaves the list empty or partial, and installedFiles then
                    // falls back to every component on the machine.
                    using (Database db = new Database(productInstallation.LocalPackage, DatabaseOpenMode.ReadOnly)) {
                        try {
                            string[] componentIds = db.ExecuteStringQuery("SELECT `ComponentId` FROM `Component`");
                            foreach (string componentId in componentIds) {
                                productComponentList.Add(new ComponentInstallation(componentId));
                            }
                        }
                        catch (Exception) { }
                    }
                }
                return productComponentList;
            }
        }

        private List<string> installedFiles(object o) {
            // When no worker is passed, a fresh BackgroundWorker is used that is never started, so
            // its IsBusy stays false and nothing is reported. A non-worker object turns into null
            // through "as", which the null check below handles.
            BackgroundWorker worker = new BackgroundWorker();
            if (o != null) {
                worker = o as BackgroundWorker;
            }
            List<string> msiFiles = new List<string>();
            List<string> localFiles = new List<string>();
            var session = Installer.OpenProduct(productInstallation.ProductCode);
            using (session.Database) {
                try {
                    string fileQuery = "SELECT `FileName` FROM `File`";
                    var allFiles = session.Database.ExecuteQuery(fileQuery, new Record(0));
                    foreach (string f in allFiles) {
                        // Installer file names may hold a short and a long form separated by '|',
                        // and only the long form is kept. For "PROGRA~1.DLL|Program.dll" the
                        // result is "Program.dll"; without a '|', LastIndexOf gives -1 and the
                        // whole name is kept.
                        msiFiles.Add(f.Substring(f.LastIndexOf('|')+1));
                    }
                }
                catch (Exception) { }
            }
            session.Close();
            // Suppresses the installer's own UI for the component queries that follow.
            Installer.SetInternalUI(InstallUIOptions.Silent);

            float progress = 0;
            // Progress is measured against the number of names read from the File table, taken
            // before any of them are removed below.
            int max = msiFiles.Count;

            IEnumerable<ComponentInstallation> components = ComponentInstallation.AllComponents;
            List<ComponentInstallation> productComponents = this.productComponents;

            if (productComponents.Count > 0) {
                components = productComponents;
            }

            // Only components with an owning product are examined, and checkComponentProduct
            // further limits them to those whose client product has this product's name.
            foreach (ComponentInstallation cInst in components) {
                if (cInst.Product != null) {
                    string keyPath = checkComponentProduct(cInst);

                    // The key path's folder is scanned recursively, so one key file can bring in
                    // every matching file below it.
                    if (!string.IsNullOrEmpty(keyPath) && !Util.IsDirectory(keyPath)) {
                        if (Util.HasReadAccessToFolder(Path.GetDirectoryName(keyPath))) {
                            try {
                                string[] validFiles = Directory.GetFiles(Path.GetDirectoryName(keyPath), "*", SearchOption.AllDirectories);
                                foreach (string absoluteFile in validFiles) {
                                    // A disk file is taken only when its bare name is still in the
                                    // pending name list. Removing the name afterwards means a name
                                    // listed once in the package matches at most one file, even if
                                    // copies exist in several folders; a name listed twice can
                                    // match twice because Remove drops one entry.
                                    if (msiFiles.Contains(Path.GetFileName(absoluteFile)) && File.Exists(absoluteFile) && !localFiles.Contains(absoluteFile)) {
                                        progress++;
                                        localFiles.Add(absoluteFile);
                                        msiFiles.Remove(Path.GetFileName(absoluteFile));
                                        float p = progress / ((float)max / 100);
                                        if (p > 100) {
                                            p = 100;
                                        }
                                        if (worker != null) {
                                            if (worker.IsBusy) {
                                                worker.ReportProgress((int)p);
                                            }
                                        }
                                    }
                                }
                            } catch (UnauthorizedAccessException) { }
                        }
                    }
                }
            }
            return localFiles;
        }

        /// <summary>
        /// Public entry point for the same scan; the argument may be a BackgroundWorker for
        /// progress, or null.
        /// </summary>
        public List<string> InstalledFiles(object o) {
            return installedFiles(o);
        }

        private void openHTMLlog(string logFile) {
            // Resets the row counter so the first row of a new log is white.
            lineColorSwap = 0;
            // Opens with append set to false, so any earlier log at this path is replaced.
            // writeHTMLlog then adds one row per file and closeHTMLlog closes the table, in that
            // order.
            using (StreamWriter writer = new StreamWriter(logFile, false)) {
                writer.WriteLine("<html><head>");
                writer.WriteLine("<META http-equiv=\"Content-Type\" content=\"text/html; charset=windows-1252\">");
                writer.WriteLine("<style>");
                writer.WriteLine("body { font-family: sans-serif; font-size: 11pt; }");
                writer.WriteLine("tr.row td { border-left: none; border-top: none; border-right: 1px solid Black; }");
                writer.WriteLine("tr.header td { border-left: none; border-top: none; border-bottom: 1px solid Black; border-right: 1px solid Black; }");
                writer.WriteLine("td.rowWhite { text-align: left; background-color: #FFFFFF; white-space: nowrap; }");
                writer.WriteLine("td.rowgrey { text-align: left; background-color: #F4F4F4; white-space: nowrap; }");
                writer.WriteLine("td.AlignCenter { text-align: center; white-space: nowrap; }");
                writer.WriteLine("td.Caption { text-align: center; background-color: #E9E9E9; padding-top: 8px; }");
                writer.WriteLine("table.dc { border-top: 1px solid Black; border-left: 1px solid Black; width: 100%; font-family: sans-serif; font-size: 10pt; }");
                writer.WriteLine("table.dc tr.row td { border-bottom: 1px solid Silver; }");
                writer.WriteLine("</style>");
                writer.WriteLine("</head><body>");

                writer.WriteLine("Files installed by " + Name + "<br />");
                writer.WriteLine("&nbsp; &nbsp;");
                writer.WriteLine("<br />");

                writer.WriteLine("<table class=\"dc\" rowspacing=\"0\" rowpadding=\"0\">");
                writer.WriteLine("<tr class=\"header\">");
                writer.WriteLine("<td class=\"Caption\"><b>File</b></td>");
                writer.WriteLine("<td class=\"Caption\"><b>Directory</b></td>");
                writer.WriteLine("<td class=\"Caption\"><b>Version</b></td>");
                writer.WriteLine("<td class=\"Caption\"><b>Date</b></td>");
                writer.WriteLine("</tr>");
            }
        }

        private void writeHTMLlog(string logFile, string file) {
            // The counter is odd for rows 1, 3, 5 and so on, which get the white class; even rows
            // get grey.
            lineColorSwap++;
            string lineColor = "rowWhite";
            if ((lineColorSwap % 2) == 0) {
                lineColor = "rowgrey";
            }

            // Each row reopens the file in append mode, so the header must already have been
            // written by openHTMLlog.
            using (StreamWriter writer = new StreamWriter(logFile, true)) {
                var fileInfo = new FileInfo(file);
                writer.WriteLine("<tr class=\"row\">");
                writer.WriteLine("<td class=\"" + lineColor + "\">" + Path.GetFileName(file) + "</td>");
                writer.WriteLine("<td class=\"" + lineColor + "\">" + Path.GetDirectoryName(file) + "</td>");
                // Files without a version resource show "n.a." in the version column.
                string version = FileVersionInfo.GetVersionInfo(file).FileVersion;
                if (string.IsNullOrEmpty(version)) {
                    version = "n.a.";
                }
                writer.WriteLine("<td class=\"" + lineColor + "\">" + version + "</td>");
                writer.WriteLine("<td class=\"" + lineColor + "\">" + fileInfo.LastWriteTime.ToString() + "</td>");
                writer.WriteLine("</tr>");
            }
        }

        private void closeHTMLlog(string logFile) {
            // Appends the closing tags after the last row written by writeHTMLlog.
            using (StreamWriter writer = new StreamWriter(logFile, true)) {
                writer.WriteLine("</table>");
                writer.WriteLine("</body></html>");
            }
        }

        private string checkComponentProduct(ComponentInstallation cInst) {
            bool clientProductIdentified = false;

            // Ownership is decided by matching the product name, not the product code.
            foreach (ProductInstallation clientProduct in cInst.ClientProducts) {
                if (clientProduct.ProductName == productInstallation.ProductName) {
                    clientProductIdentified = true;
                }
            }
            // A valid file key path is resolved first; registry key paths fall through to the
            // registry branch below.
            if (clientProductIdentified && cInst.Path != null && Util.IsValidFilePath(cInst.Path)) {

                // check if key path found in install location
                if (cInst.Path.Contains(productInstallation.InstallLocation)) {
                    return cInst.Path;
                }

                // otherwise search the install location for the key file
                string[] result = Directory.GetFiles(productInstallation.InstallLocation, Path.GetFileName(cInst.Path), SearchOption.AllDirectories);
                // With no match in the install location, the component's own path is still
                // returned.
                if (result.Count() == 0) {
                    return cInst.Path;
                }
                // A single match is accepted only when it lies under the key path's folder. Two or
                // more matches, or a single match elsewhere, fall through to the registry branch.
                if (result.Count() == 1) {
                    foreach (string file in result) {
                        if (file.Contains(Path.GetDirectoryName(cInst.Path))) {
                            return file;
                        }
                    }
                }
            }

            // key path is a registry key, resolve the file from the registry table
            if (clientProductIdentified && cInst.Path != null && LocalPackageExists) {
                // The registry key must exist with a non-empty default value before the cached
                // package is searched.
                if (gotKeypath(cInst.Path)) {
                    string regFilePath = "";
                    MSIDirectory msiDirectory = new MSIDirectory(productInstallation.LocalPackage, cInst.ComponentCode);
                    string resolvedDirectory = msiDirectory.ResolvedDirectory;
                    using (Database db = new Database(productInstallation.LocalPackage, DatabaseOpenMode.ReadOnly)) {
                        try {
                            // The component's KeyPath names a row of the Registry table, and that
                            // row's Value is the file path, which is joined to the directory
                            // MSIDirectory resolves for the component.
                            string keyPath = (string)db.ExecuteScalar("SELECT `KeyPath` FROM `Component` WHERE `ComponentId` = ?", new Record(cInst.ComponentCode));
                            regFilePath = (string)db.ExecuteScalar("SELECT `Value` FROM `Registry` WHERE `Registry` = ?", new Record(keyPath));
                            regFilePath = Path.Combine(resolvedDirectory, regFilePath);
                        }
                        catch (Exception) {
                            regFilePath = "";
                        }
                    }
                    // The resolved path counts only if the file is on disk; otherwise "" means no
                    // usable key file.
                    if (File.Exists(regFilePath)) {
                        return regFilePath;
                    }
                }
            }

            return "";
        }

        private bool gotKeypath(string keyPath) {

            // resolve the key path, check the hive
            string fullKeyPath = "";
            string registryRoot = "";
            // Expects "root:key". Without a colon the index [1] throws, and any text after a
            // second colon is dropped because only the second piece is used.
            string[] keyPathPair = keyPath.Split(':');
            string root = keyPathPair[0];
            string key = keyPathPair[1];

            // Root codes "00" to "03" select a hive; any other code leaves registryRoot empty and
            // the method returns false.
            switch (root) {
                case "00":
                    registryRoot = "HKEY_CLASSES_ROOT";
                    break;
                case "01":
                    registryRoot = "HKEY_CURRENT_USER";
                    break;
                case "02":
                    registryRoot = "HKEY_LOCAL_MACHINE";
                    break;
                case "03":
                    registryRoot = "HKEY_USERS";
                    break;
            }
            if (registryRoot != "") {
                // The hive name and key are joined with no separator, so the key part must begin
                // with its own backslash. For "02:\Software\Example" the lookup is
                // "HKEY_LOCAL_MACHINE\Software\Example". GetValue gives null when the key is
                // missing and "" when it has no default value, and both count as not found.
                fullKeyPath = (string)Registry.GetValue(registryRoot + key, "", "");
            }
            if (!string.IsNullOrEmpty(fullKeyPath)) {
                return true;
            } else {
                return false;
            }
        }

        private string resolveInstallPath(string path) {

            // The order matters. The Common Files folders are replaced before their parent Program
            // Files folders, and the x86 folder before the plain one, because "Program Files
            // (x86)" starts with "Program Files". Done the other way round, "Program Files
            // (x86)\App" would turn into "ProgramFiles64Folder (x86)\App".
            path = path.Replace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Common Files"), "CommonFiles64Folder");
            path = path.Replace(Path.Combine(Util.ProgramFilesX86, "Common Files"), "CommonFilesFolder");
            path = path.Replace(Util.ProgramFilesX86, "ProgramFilesFolder");
            path = path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ProgramFiles64Folder");
            path = path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ProgramMenuFolder");
            path = path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DesktopFolder");
            path = path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CommonAppDataFolder");
            path = path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ApplicationData");
            // Paths under no known folder only lose their drive root, so "D:\Data\a.txt" becomes
            // "Data\a.txt". Matching is case-sensitive.
            path = path.Replace(Directory.GetDirectoryRoot(path), "");
            path = path.TrimStart('\\');
            return path;
        }




        #region message
        /// <summary>
        /// Handler passed to SetExternalUI. Whatever it returns goes back to the installer as the
        /// answer to the message.
        /// </summary>
        protected MessageResult actionStartHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton) {

            switch (messageType) {
                case InstallMessage.User:
                    // These casts rely on the installer button and icon enum values matching the
                    // WPF MessageBox values one to one. The installer's default button flags
                    // (0x000, 0x100, 0x200) give the index of the default button instead.
                    MessageBoxButton boxButtons = (MessageBoxButton)buttons;
                    MessageBoxResult[] boxResults = boxButtons == MessageBoxButton.YesNo || boxButtons == MessageBoxButton.YesNoCancel ?
                        new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel } : new[] { MessageBoxResult.OK, MessageBoxResult.Cancel };
                    // The default button index is the flag divided by 0x100. With 0x100 it is 1,
                    // which picks No for Yes/No boxes and Cancel for OK/Cancel boxes. An index
                    // past the end gives MessageBoxResult.None through ElementAtOrDefault.
                    MessageBoxResult result = MessageBox.Show(message, Name, boxButtons, (MessageBoxImage)icon, boxResults.ElementAtOrDefault((int)defaultButton / 0x100));
                    if (result == MessageBoxResult.Cancel) {
                        return MessageResult.Cancel;
                    }
                    if (result == MessageBoxResult.OK) {
                        return MessageResult.OK;
                    }
                    if (result == MessageBoxResult.No) {
                        return MessageResult.No;
                    }
                    if (result == MessageBoxResult.None) {
                        return MessageResult.None;
                    }
                    if (result == MessageBoxResult.Yes) {
                        return MessageResult.Yes;
                    }
                    // Any other box result falls out of the switch and is answered with OK below.
                    break;
                case InstallMessage.ActionStart:
                    // Action starts and the end of the session are both reported through
                    // NewMsiMessage.
                    NewMsiMessage(message);
                    break;
                case InstallMessage.Terminate:
                    NewMsiMessage(message);
                    break;
                case InstallMessage.Progress:
                    // Empty progress messages are dropped before MsiProgessUpdate is raised.
                    if (message != "") {
                        MsiProgessUpdate(message);
                    }
                    break;

                case InstallMessage.ActionData:
                    break;
            }
            // Every message type not answered above, including ActionData, is acknowledged as OK.
            return MessageResult.OK;
        }
        #endregion

        public event msiMessage NewMsiMessage;
        public event msiProgress MsiProgessUpdate;

        public int CompareTo(object obj) {
            // Objects of any other type compare as equal, so they keep no defined order when a
            // mixed list is sorted.
            if (obj is MSIInstallation) {
                MSIInstallation msi = (MSIInstallation)obj;
                return string.Compare(Name, msi.Name);
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Row counter shared by openHTMLlog and writeHTMLlog to alternate the row background
        /// colors.
        /// </summary>
        int lineColorSwap = 0;
    }

}
