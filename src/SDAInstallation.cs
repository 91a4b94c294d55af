/*
 * Represents one product installed under a fixed folder in the 32-bit program files location and
 * removes it by running that product's own uninstaller. The product counts as installed when its
 * main executable exists and as uninstallable when its uninstaller exists. Its version comes from
 * an ini file in the same folder. Uninstall reports each step through NewMsiMessage with text
 * starting with ". ", the form RunSilent cuts at, and it succeeds only on exit code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace RuntimeRemover
{
    public class SDAInstallation : ICyromexInstall, IComparable
    {
        private readonly string install_path;
        private readonly string uninstaller;
        private readonly string sda_bin;
        private readonly string sda_ini;

        #region event handling
        public event msiMessage NewMsiMessage;
        #endregion

        #region Public

        public SDAInstallation()
        {
            // [ProgramFilesFolder] resolves through Util.ProgramFilesX86, so on 64-bit Windows
            // this path lies in the x86 program files folder, whether the process is 32-bit or
            // 64-bit.
            this.install_path = Util.ResovlePathVariables(@"[ProgramFilesFolder]Cytador\Download Assistant");
            this.uninstaller = Path.Combine(this.install_path, @"Uninstaller\Uninstall Cytador Download Assistant.exe");
            this.sda_bin = Path.Combine(this.install_path, @"Cytador Download Assistant.exe");
            this.sda_ini = Path.Combine(this.install_path, @"Installer.ini");
        }

        public string Name
        {
            get { return "Download Assistent"; }
        }

        private Version version
        {
            get
            {
                // Uses the first line that contains STR: and parses the text after the first
                // colon, so STR:2.1.3 gives 2.1.3. A product that is not installed, a missing ini
                // or no matching line gives 0.0.0. A value Version cannot parse, such as a single
                // number, throws out of the getter.
                if (this.Installed && File.Exists(this.sda_ini))
                {
                    try
                    {

                        using (StreamReader sr = new StreamReader(this.sda_ini, System.Text.Encoding.Default))
                        {
                            while (!sr.EndOfStream)
                            {
                                string line = sr.ReadLine();
                                if (line.Contains("STR:"))
                                {
                                    return new Version(line.Split(':')[1]);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return new Version(0, 0, 0);
            }
        }

        public string Name_and_version
        {
            // Two spaces separate name and version. Reading this property can throw when the ini
            // value does not parse.
            get { return this.Name + "  " + this.version.ToString(); }
        }

        public bool Installed
        {
            get
            {
                if (File.Exists(this.sda_bin))
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsUninstallable
        {
            get
            {
                if (File.Exists(this.uninstaller)) { return true; }
                return false;
            }
        }

        /// <summary>
        /// Get a package depending list of installed files
        /// </summary>
        /// <param name="o">not applicable</param>
        public List<string> InstalledFiles(object o)
        {
            // The argument is ignored, and the whole install folder is returned as the only entry.
            return new List<string>(new string[] { install_path });
        }

        /// <summary>
        /// Uninstall the package
        /// </summary>
        public bool Uninstall()
        {
            int ExitCode = 1;
            // When either executable is missing, ExitCode stays 1, so false is returned without
            // starting a process or sending any message.
            if (this.Installed && this.IsUninstallable)
            {
                // NewMsiMessage is raised without a null check, so a handler must be attached
                // before Uninstall is called.
                NewMsiMessage(". uninstall Download Assistant");
                Process oProcess = new Process();
                oProcess.StartInfo.WorkingDirectory = install_path;
                oProcess.StartInfo.FileName = uninstaller;
                // The uninstaller runs with --mode unattended. Its output is captured and
                // discarded, not shown.
                oProcess.StartInfo.Arguments = "--mode unattended";
                oProcess.StartInfo.RedirectStandardOutput = true;
                oProcess.StartInfo.RedirectStandardError = true;
                oProcess.StartInfo.UseShellExecute = false;
                try
                {
                    oProcess.Start();
                    // Stderr is drained in the background and stdout before waiting, so a full
                    // pipe cannot block the child process.
                    oProcess.BeginErrorReadLine();
                    oProcess.StandardOutput.ReadToEnd();
                    oProcess.WaitForExit();
                    ExitCode = oProcess.ExitCode;
                    oProcess.Dispose();
                }
                catch (Exception)
                {
                    // If an exception occurs before the exit code is read, ExitCode stays 1, a
                    // failure message is sent and the method returns false.
                    oProcess.Close();
                    oProcess.Dispose();
                    NewMsiMessage(". failed to uninstall Download Assistant");
                }
            }
            // The success message is sent only when the uninstaller ran and exited with 0.
            if (ExitCode == 0)
            {
                NewMsiMessage(". Download Assistant uninstalled successfully");
            }
            return (ExitCode == 0);
        }

        public int CompareTo(object obj)
        {
            // Ordering uses Name only, and Name is constant, so any two instances compare equal;
            // an object of another type also compares as 0.
            if (obj is SDAInstallation)
            {
                SDAInstallation o = (SDAInstallation)obj;
                return string.Compare(this.Name, o.Name);
            }
            return 0;
        }

        #endregion
    }
}
