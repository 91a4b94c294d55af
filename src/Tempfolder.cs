/*
 * Holds a working folder under a fresh GUID directory in the user temp path. It gathers the log
 * and configuration files of several packages into that folder and zips it. The constructor clears
 * and creates the folder. Get_runtime_data_files copies each source into a subfolder named after
 * its package, and Compress writes the zip. Dispose refreshes the log file inside an existing zip
 * and then deletes the whole GUID directory, so log lines written after Compress reach the archive
 * only through that refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace RuntimeRemover
{
    public class Tempfolder : IDisposable
    {
        string folder;
        readonly string root_folder;
        string zip_file;
        readonly string logfile_name;

        #region Public
        public string Folder
        {
            get { return this.folder; }
        }

        public Tempfolder(string logfile_name, string zip_file)
        {
            // A new GUID for each instance keeps separate runs from sharing or deleting each
            // other's files.
            this.root_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            this.logfile_name = logfile_name;
            this.zip_file = zip_file;
            create();
        }

        #endregion

        #region private
        private bool create()
        {
            this.folder = Path.Combine(this.root_folder, "Cytador Runtime Remover Log Files");
            try
            {
                // In a brand-new GUID directory the log does not exist yet, so delete only removes
                // leftovers. A false result or a failed create leaves the folder missing, and the
                // constructor ignores that result.
                if (!this.delete())
                {
                    return false;
                }
                else
                {
                    Directory.CreateDirectory(this.folder);
                    return true;
                }
            }
            catch { return false; }
        }

        public bool Get_runtime_data_files()
        {
            try
            {
                // log_files builds a new list on every read, so adding the config entries here
                // does not change what later reads return.
                List<Runtime_data> all = this.log_files;
                all.AddRange(this.config_files);
                foreach (Runtime_data item in all)
                {
                    // Util.IsDirectory also returns true for a missing path without an extension,
                    // such as an absent Logs folder. DirectoryCopy then returns false for it, and
                    // the loop carries on with the next item.
                    if (Util.IsDirectory(item.Source_path))
                    {
                        Util.DirectoryCopy(item.Source_path, Path.Combine(this.folder, item.Package_name), true, true);
                    }
                    else if (File.Exists(item.Source_path))
                    {
                        // A single file lands in the same per-package subfolder, so a file for
                        // package SDA goes to Folder\SDA\ with its own name. Any exception stops
                        // the loop and returns false, and files already copied stay in place.
                        Directory.CreateDirectory(Path.Combine(this.folder, item.Package_name));
                        File.Copy(item.Source_path, Path.Combine(this.folder, item.Package_name, Path.GetFileName(item.Source_path)), true);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool Compress()
        {
            // CreateFromDirectory throws when the zip path already exists or the folder is
            // missing, so false comes back only when the call did not throw and still produced no
            // file.
            ZipFile.CreateFromDirectory(this.folder, this.zip_file);
            if (!File.Exists(this.zip_file))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool delete()
        {
            // This runs before the folder is removed, so the newest log replaces the older copy
            // inside the zip, the only place the log remains afterwards.
            this.update_log_file_in_zipfile();

            if (Directory.Exists(this.root_folder))
            {
                try
                {
                    // Folder is a child of root_folder, so this removes it as well. A failure,
                    // such as a file still held open, returns false.
                    Directory.Delete(this.root_folder, true);
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        private void update_log_file_in_zipfile()
        {
            string log = Path.Combine(this.folder, this.logfile_name);
            if (File.Exists(this.zip_file) && File.Exists(log))
            {
                using (ZipArchive archive = ZipFile.Open(this.zip_file, ZipArchiveMode.Update))
                {
                    // Any old entry with the same name is removed first, because a zip archive can
                    // hold two entries with the same name and CreateEntryFromFile would add a
                    // second one. The entry sits at the archive root, where CreateFromDirectory
                    // placed the log.
                    archive.GetEntry(this.logfile_name)?.Delete();
                    FileInfo f = new FileInfo(log);
                    archive.CreateEntryFromFile(f.FullName, f.Name);
                }
            }
        }

        private List<Runtime_data> log_files
        {
            get
            {
                // The path variables are resolved again on every read. The package name decides
                // the subfolder in the archive.
                return new List<Runtime_data>{
       new Runtime_data("SDA",Util.ResovlePathVariables(@"[CommonAppDataFolder]Cytador\Download Assistant\Logs")),
       new Runtime_data("SDA",Util.ResovlePathVariables(@"[LocalApplicationData]Cytador Download Assistant\logs")),
       new Runtime_data("SDA",Util.ResovlePathVariables(@"[LocalApplicationData]Cytador Download Assistant\SDA_downloads.json")),
       new Runtime_data("SAM", Util.ResovlePathVariables(@"[AppDataFolder]Cytador\Activation Manager")),
       new Runtime_data("SAM", Util.ResovlePathVariables(@"[AppDataFolder]Cytador\Cytador Runtime\Logs")),
       new Runtime_data("SIA", Path.Combine(Path.GetTempPath(),"Cytador Installer Log"))};
            }
        }

        private List<Runtime_data> config_files
        {
            get
            {
                return new List<Runtime_data>{
       new Runtime_data("SDA",Util.ResovlePathVariables(@"[AppDataFolder]cytador-download-assistant\application.properties")),
       };
            }
        }
        #endregion

        public List<string> Log_files_list
        {
            get
            {
                List<string> l = new List<string>();
                foreach (var item in this.log_files)
                {
                    l.Add(item.Source_path);
                }
                return l;
            }
        }

        public List<string> Config_files_list
        {
            get
            {
                List<string> l = new List<string>();
                foreach (var item in this.config_files)
                {
                    l.Add(item.Source_path);
                }
                return l;
            }
        }

        public void Dispose()
        {
            this.delete();
        }
    }

    /// <summary>
    /// A mutable struct, so each copy carries its own values and a change to one copy does not show
    /// in another.
    /// </summary>
    public struct Runtime_data
    {
        public Runtime_data(string package_name, string source_path)
        {
            this.Package_name = package_name;
            this.Source_path = source_path;
        }

        public string Source_path;
        public string Package_name;
    }
}
