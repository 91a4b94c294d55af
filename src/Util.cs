/*
 * Static helpers that keep no state between calls. They cover OS detection, number and size
 * formatting, bracketed folder placeholders turned into real paths, and recursive directory
 * checks, copy and delete. ResovlePathVariables replaces the placeholders through
 * ResolveSytemFolders, which relies on ProgramFilesX86 for the 32-bit locations. IsArm64OS first
 * consults CurrentWinBuild, which reads the registry and parses the build number through
 * Convert2Int.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace RuntimeRemover
{
    public static class Util
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private extern static bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        [DllImport("kernel32.dll")]
        private extern static IntPtr GetCurrentProcess();

        #region General
        /// <summary>
        /// Divides by 1024 until the value is below 1024, truncating to two decimals at each step,
        /// and picks the unit text by the number of divisions. For 1536000 bytes, the first step
        /// gives 1500, and the second gives 1.46484375, truncated to 1.46, so the size_MB format
        /// shows 1.46. Values under 1024, including zero and negatives, stay in bytes.
        /// </summary>
        public static string ToFuzzyByteString(long bytes, ResourceManager rm)
        {
            double len = bytes;
            // Each entry is a format string with the number as {0}, then a space and the localized
            // unit; a key missing from the resources yields null, leaving only the number and the
            // space.
            string[] sizes = { "{0} " + rm.GetString("size_bytes"), "{0} " + rm.GetString("size_KB"), "{0} " + rm.GetString("size_MB"), "{0} " + rm.GetString("size_GB"), "{0} " + rm.GetString("size_TB"), "{0} " + rm.GetString("size_PB"), "{0} " + rm.GetString("size_EB") };
            int order = 0;
            while (order < sizes.Length && len >= 1024)
            {
                len = len / 1024;
                len = len * 100;
                len = (long)len;
                len = len / 100;
                order++;
            }

            return string.Format(sizes[order], len);
        }

        /// <summary>
        /// Liefert den nativenpfad für "Programme". Workaround für 32Bit UAC-Prozesse
        /// </summary>
        public static string ProgramFilesX86
        {
            get
            {
                // A 64-bit process, or a 32-bit process under WOW64 where PROCESSOR_ARCHITEW6432
                // is set, runs on 64-bit Windows, where 32-bit programs live in ProgramFiles(x86).
                // Otherwise ProgramFiles already is the 32-bit folder.
                if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        public static bool IsNumber(string text)
        {
            // Allows an optional sign, digits and at most one decimal point that must be followed
            // by a digit. So -3, +0.5 and .5 match, while 5. and 1e3 do not.
            Regex regex = new Regex(@"^[-+]?[0-9]*\.?[0-9]+$");
            return regex.IsMatch(text);
        }

        public static string ConvertPath(string path)
        {
            path = path.TrimStart('/');
            return path.Replace('/', '\\');
        }

        public static Version GetVersionFromString(string vstring)
        {
            // Splits on runs of characters other than digits and dots, takes the second piece, and
            // puts a dot after each of its characters before trimming the last one. For v12 the
            // pieces are an empty string and 12, giving version 1.2. A piece that contains a dot,
            // or more than four characters, produces a string Version rejects.
            string[] verparts = Regex.Split(vstring, @"[^0-9\.]+");
            
            vstring = "";
            foreach (char c in verparts[1].ToCharArray())
            {
                vstring = vstring + c.ToString();
                vstring = vstring + ".";
            }
            vstring = vstring.TrimEnd('.');
            return new Version(vstring);
        }

        public static string ReverseString(string forward)
        {
            // Works one char at a time, so abc becomes cba.
            char[] arr = forward.ToCharArray();
            Array.Reverse(arr);
            string reversed = "";
            foreach (char c in arr)
            {
                reversed = reversed + c.ToString();
            }
            return reversed;
        }
        #endregion

        #region OS-Properties

        public static bool Is64bitOS
        {
            get
            {
                // kleine Hilfe. "Programme (x86) nur bei x64 Version
                if (Directory.Exists(Environment.GetEnvironmentVariable("ProgramFiles(x86)"))) { return true; }
                return false;
            }
        }
        public static bool IsArm64OS
        {
            get
            {
                // check Windows Version first
                try
                {
                    // A build number below 16299 rules ARM64 out before the native call. A value
                    // of 0 or -1, from an empty or unparsable registry entry, skips this shortcut,
                    // and so does any exception while reading.
                    if (CurrentWinBuild > 0 && CurrentWinBuild < 16299) 
                    {
                        return false; 
                    }
                }
                catch (Exception) 
                { 
                }

                // https://stackoverflow.com/questions/336633/how-to-detect-windows-64-bit-platform-with-net
                // https://docs.microsoft.com/en-us/windows/win32/api/wow64apiset/nf-wow64apiset-iswow64process2
                try
                {
                    // Where kernel32 has no IsWow64Process2, the call throws
                    // EntryPointNotFoundException and the catch below turns that into false.
                    if (IsWow64Process2(GetCurrentProcess(), out ushort processMachine, out ushort nativeMachine))
                    {
                        // nativeMachine is checked as well, so an emulated x86 or x64 process on
                        // an ARM64 machine still yields true.
                        if (processMachine == 0xAA64 || nativeMachine == 0xAA64) // 0xAA64 - IMAGE_FILE_MACHINE_ARM64
                        {
                            return true;
                        }
                    }
                }
                catch (Exception) 
                { 
                }
                return false;
            }
        }
        public static long Convert2Long(string strToLong)
        {
            try
            {
                // Only a format error maps to -1, so "" gives -1. Null input and values outside
                // the long range still throw to the caller, and a parsed "-1" looks the same as a
                // failure.
                return long.Parse(strToLong);
            }
            catch (FormatException)
            {
                return -1;
            }
        }

        public static int Convert2Int(string strToInt)
        {
            try
            {
                // Same rules as Convert2Long, for the int range.
                return int.Parse(strToInt);
            }
            catch (FormatException)
            {
                return -1;
            }
        }

        public static int CurrentVersionNT
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                // Major times 100 plus minor, so version 6.1 gives 601 and 10.0 gives 1000.
                int onumber = os.Version.Major * 100 + os.Version.Minor;
                return onumber;
            }
        }


        public static int CurrentServicePack
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                int spnumber = 0;
                // Only text containing Service Pack is parsed, so Service Pack 2 gives 2. An empty
                // string gives 0, and a remainder that does not parse gives -1.
                if (os.ServicePack.Contains("Service Pack"))
                {
                    spnumber = Convert2Int(String.Format(os.ServicePack.Replace("Service Pack ", "")));
                }

                return spnumber;
            }
        }


        public static int CurrentWinBuild
        {
            get
            {
                // A missing value returns the empty default and becomes -1. When the key itself is
                // missing, GetValue returns null and the ToString call throws.
                return Convert2Int(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "").ToString());
            }
        }
        #endregion

        #region FileSystem

        public static bool HasReadAccessToFolder(string folderPath)
        {
            try
            {
                // Listing the folder throws for a folder the user may not read.
                System.IO.Directory.GetFileSystemEntries(folderPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static bool HasWriteAccessToFile(string filePath)
        {
            try
            {
                // Attempt to get a list of security permissions from the folder. 
                // This will raise an Exception if the path is read only or do not have access to view the permissions. 
                File.GetAccessControl(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides without touching a directory: an existing file is not a directory, and a missing
        /// path counts as one unless its last segment has an extension. So an absent C:\x\Logs
        /// gives true, C:\x\a.json gives false, and even an existing folder named v1.2 gives false.
        /// </summary>
        public static bool IsDirectory(string path)
        {
            bool isDir = true;
            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Exists) { isDir = false; }
            else
            {
                if (fileInfo.Extension != "") { isDir = false; }
            }
            return isDir;
        }
        #endregion

        public static bool IsValidFilePath(string path)
        {
            // Needs a drive letter with colon, or one leading backslash, followed by either a lone
            // backslash or segments that each start with a backslash and one non-backslash
            // character. After that first character, / : * ? < > " | are refused. So C:\ and
            // C:\dir\a.txt match, while C:dir and C:\a?b do not.
            Regex reg = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$", (RegexOptions.IgnoreCase | RegexOptions.Compiled));
            return reg.IsMatch(path);
        }

        #region Resolve record path

        /// <summary>
        /// Resolve the the file name to the absolute target name depending on installation type
        /// </summary>
        public static string ResovlePathVariables(string path)
        {
            // Removing the backslash after a closing bracket first, and adding one back on each
            // replacement, makes [AppDataFolder]x and [AppDataFolder]\x both give the folder, one
            // backslash, then x. Placeholders not listed stay as written.
            path = path.Replace("]\\", "]");
            return path.Replace("[ProgramFilesFolder]", ResolveSytemFolders("ProgramFilesFolder") + "\\").Replace("[ProgramFiles64Folder]", ResolveSytemFolders("ProgramFiles64Folder") + "\\")
                                                                                                         .Replace("[ProgramMenuFolder]", ResolveSytemFolders("ProgramMenuFolder") + "\\")
                                                                                                         .Replace("[DesktopFolder]", ResolveSytemFolders("DesktopFolder") + "\\")
                                                                                                         .Replace("[CommonAppDataFolder]", ResolveSytemFolders("CommonAppDataFolder") + "\\")
                                                                                                         .Replace("[AppDataFolder]", ResolveSytemFolders("AppDataFolder") + "\\")
                                                                                                         .Replace("[LocalApplicationData]", ResolveSytemFolders("LocalApplicationData") + "\\")
                                                                                                         .Replace("[CommonFilesFolder]", ResolveSytemFolders("CommonFilesFolder") + "\\")
                                                                                                         .Replace("[CommonFiles64Folder]", ResolveSytemFolders("CommonFiles64Folder") + "\\");
        }

        /// <summary>
        /// Solve MSI-Property to classic Path
        /// </summary>
        public static string ResolveSytemFolders(string dir)
        {
            // An unknown name matches no case and comes back unchanged.
            switch (dir)
            {
                case "ProgramFilesFolder":
                    // ProgramFilesFolder and CommonFilesFolder use ProgramFilesX86, while the 64
                    // variants use SpecialFolder.ProgramFiles, which follows the bitness of the
                    // running process.
                    dir = ProgramFilesX86;
                    break;

                case "ProgramFiles64Folder":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    break;

                case "ProgramMenuFolder":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    break;

                case "DesktopFolder":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    break;

                case "CommonAppDataFolder":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    break;

                case "AppDataFolder":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    break;
                case "LocalApplicationData":
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    break;

                case "CommonFilesFolder":
                    dir = Path.Combine(Util.ProgramFilesX86, @"Common Files");
                    break;

                case "CommonFiles64Folder":
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Common Files");
                    break;
            }

            return dir;
        }
        #endregion

        #region Image and Resources
        public static BitmapImage LoadBitmapFromResource(string pathInApplication, System.Reflection.Assembly assembly = null)
        {
            if (assembly == null)
            {
                // GetCallingAssembly returns the assembly of the method that called this one, so
                // by default the caller's assembly name goes into the pack URI.
                assembly = System.Reflection.Assembly.GetCallingAssembly();
            }

            // Removing a leading slash keeps it from doubling after component/. An empty string
            // throws on this index.
            if (pathInApplication[0] == '/')
            {
                pathInApplication = pathInApplication.Substring(1);
            }

            // The pack URI joins the assembly's simple name, ;component/, and the relative path.
            return new BitmapImage(new Uri(@"pack://application:,,,/" + assembly.GetName().Name + ";component/" + pathInApplication, UriKind.Absolute));
        }
        #endregion

        #region Directory

        /// <summary>
        /// Prüft ob ein Verzeichnus leer ist. Leere Unterverzeichnisse werden nicht mitgeprüft
        /// </summary>
        public static bool DirectoryIsEmpty(string path)
        {
            // Treats a tree as empty when no file exists at any depth, so a folder that holds only
            // empty subfolders counts as empty; the search stops at the first file found.
            string[] files = Directory.GetFiles(path);
            if (files.Length > 0) { return false; }

            string[] subDirs = Directory.GetDirectories(path);
            foreach (string subDir in subDirs) { if (!Util.DirectoryIsEmpty(subDir)) { return false; } }
            return true;
        }

        /// <summary>
        /// Copies the files at this level, then recurses into each subfolder, carrying result so
        /// that one failed subtree makes the whole call return false. A missing source returns
        /// false before anything is created, and any exception returns false, leaving whatever was
        /// already copied.
        /// </summary>
        public static bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite, bool result = true)
        {
            // Get the subdirectories for the specified directory.
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                if (!dir.Exists)
                {
                    return false;
                }
                DirectoryInfo[] dirs = dir.GetDirectories();

                FileInfo[] files = dir.GetFiles();
                // If the destination directory does not exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the file contents of the directory to copy.
                foreach (FileInfo file in files)
                {
                    // Create the path to the new copy of the file.
                    string temppath = Path.Combine(destDirName, file.Name);

                    // Copy the file.
                    if (!File.Exists(temppath) | overwrite)
                    {
                        // This runs only when the target is absent or overwrite is set, so passing
                        // true replaces an existing target only when overwrite asked for it.
                        file.CopyTo(temppath, true);
                    }
                }

                // If copySubDirs is true, copy the subdirectories.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        // Create the subdirectory.
                        string temppath = Path.Combine(destDirName, subdir.Name);

                        // Copy the subdirectories.
                        bool ret = DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite, result);
                        // Once result is false it stays false; later subfolders are still copied,
                        // but their results no longer change it.
                        if (result) { result = ret; }
                    }
                }
                // The non-short-circuit & still checks that the destination exists, and any false
                // sets result to false for the return.
                if (Directory.Exists(destDirName) & result) { return true; }
                else { result = false; }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public static bool DeleteDir(string path)
        {
            // A missing folder returns false, the same as a failed deletion.
            if (Directory.Exists(path))
            {
                DirectoryInfo dir = new DirectoryInfo(path);

                try
                {
                    // The first exception, for example from a read-only or locked file, returns
                    // false and leaves whatever was already deleted.
                    FileInfo[] files = dir.GetFiles();
                    foreach (FileInfo f in files)
                    {
                        f.Delete();
                    }

                    DirectoryInfo[] subDirs = dir.GetDirectories();
                    foreach (DirectoryInfo dr in subDirs)
                    {
                        dr.Delete(true);
                    }

                    dir.Delete(true);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
        #endregion
    }
}
