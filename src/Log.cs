/*
 * Writes a plain-text log into the Tempfolder it is given. The constructor overwrites the file
 * with a header of program version, timestamp and system details taken from Environment and Util,
 * and each later Write call appends one line. The log path is inside the Tempfolder folder, so
 * that folder must already exist when the Log is constructed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace RuntimeRemover
{
    public class Log
    {
        /// <summary>
        /// Fixed at construction; every write reopens the file at this path instead of keeping a
        /// stream open.
        /// </summary>
        readonly string file_path;

        #region Constructor
        public Log(Tempfolder tempfolder, string logfile_name)
        {
            this.file_path = Path.Combine(tempfolder.Folder, logfile_name);
            create();
        }
        #endregion

        #region append info
        private bool create()
        {
            // Opening without append truncates an existing file of the same name, so each Log
            // instance starts a fresh file.
            using (StreamWriter sw = new StreamWriter(this.file_path))
            {
                string name = Assembly.GetExecutingAssembly().GetName().Name;
                sw.WriteLine(name + " " + "log");
                sw.WriteLine("-------------------------------------------------------");
                sw.WriteLine();
                sw.WriteLine("Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                sw.WriteLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sw.WriteLine();
                sw.WriteLine("----------------------\r\n");

                sw.WriteLine("System Information:");
                sw.WriteLine("-------------------");
                sw.WriteLine("UserName: " + WindowsIdentity.GetCurrent().Name);
                sw.WriteLine("WorkingDir: " + Environment.CurrentDirectory);
                sw.WriteLine("ApplicationdataFolder: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                sw.WriteLine("Common ApplicationdataFolder: " + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                sw.WriteLine("CommonProgramFiles: " + Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
                sw.WriteLine("Desktop: " + Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                sw.WriteLine("DesktopDirectory: " + Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                sw.WriteLine("ProgramFiles: " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                sw.Write("Logical Drives: ");
                // Drive roots go on one line separated by spaces, so two drives produce C:\ D:\
                // followed by a trailing space.
                foreach (var item in Environment.GetLogicalDrives())
                {
                    sw.Write(item + " ");
                }
                sw.WriteLine();
                sw.WriteLine("MachineName: " + Environment.MachineName);
                sw.WriteLine("OSVersion: " + Environment.OSVersion?.ToString());
                // These Util properties read the OS and the registry; an exception from them
                // leaves a partly written header, and the exception passes out of the constructor.
                sw.WriteLine("VersionNT: " + Util.CurrentVersionNT.ToString());
                sw.WriteLine("ServicePack: " + Util.CurrentServicePack.ToString());
                sw.WriteLine("BuildNumber: " + Util.CurrentWinBuild.ToString());
                sw.WriteLine("x64: " + Util.Is64bitOS.ToString());
                sw.WriteLine("WOA: " + Util.IsArm64OS.ToString());
                // Environment.WorkingSet is the process working set in bytes, written as a raw
                // number with no unit.
                sw.WriteLine("Mapped Physical Memory: " + Environment.WorkingSet.ToString());

                sw.WriteLine("-------------------");
                sw.WriteLine();
            }

            return true;
        }

        public void Write(string text)
        {
            // When the file no longer exists, for example after the temp folder was deleted, lines
            // are silently dropped and nothing recreates the file.
            if (File.Exists(this.file_path))
            {
                // Append mode opens and closes the file for each line, so the line is on disk as
                // soon as Write returns.
                using (StreamWriter sw = new StreamWriter(this.file_path, true))
                {
                    sw.WriteLine(text);
                }
            }
        }
        #endregion
    }
}
