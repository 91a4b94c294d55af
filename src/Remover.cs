using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace RuntimeRemover
{
    /// <summary>
    /// Finds the installed runtime packages, removes them and collects the log and config files
    /// with its own log into a zip on the desktop.
    /// </summary>
    public class Remover
    {
        private readonly Tempfolder tempfolder;
        private readonly Log log;
        private readonly string zip_file;
        private readonly List<ICyromexInstall> cyromex_installations;

        public event currentPackageUninstall NextPackageUninstall;
        public event progress ProgessUpdate;
        public event progressReady ProgressReady;

        public Remover()
        {
            string logfile_name = "RuntimeRemover.log";
            // Date and time in the name keep the zips of several runs apart.
            this.zip_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Cytador Runtime Remover " + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip");
            this.tempfolder = new Tempfolder(logfile_name, this.zip_file);
            this.log = new Log(this.tempfolder, logfile_name);
            this.cyromex_installations = this.find_installations();
        }

        /// <summary>
        /// The MSI products of the runtime publishers sorted by name, then the Download Assistant.
        /// </summary>
        public List<ICyromexInstall> CyromexInstallations
        {
            get { return this.cyromex_installations; }
        }

        private List<ICyromexInstall> find_installations()
        {
            List<MSIInstallation> msi_packages = new List<MSIInstallation>();
            foreach (ProductInstallation product in ProductInstallation.AllProducts)
            {
                MSIInstallation package = new MSIInstallation(product);
                if (package.IsCytadorInstalltion)
                {
                    msi_packages.Add(package);
                }
            }
            msi_packages.Sort();

            List<ICyromexInstall> packages = new List<ICyromexInstall>(msi_packages);
            SDAInstallation sda = new SDAInstallation();
            if (sda.Installed)
            {
                packages.Add(sda);
            }
            return packages;
        }

        /// <summary>
        /// Removes the packages one after another and returns the zip file's path.
        /// </summary>
        public string Get_installed_files(List<ICyromexInstall> packages, bool delete_configs)
        {
            return this.remove(packages, delete_configs, null);
        }

        /// <summary>
        /// The same work on a BackgroundWorker: ProgessUpdate while it runs, ProgressReady at its end.
        /// </summary>
        public void Get_installed_files_in_background(List<ICyromexInstall> packages, bool delete_configs)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (sender, e) => e.Result = this.remove(packages, delete_configs, worker);
            worker.ProgressChanged += (sender, e) => this.ProgessUpdate?.Invoke(e.ProgressPercentage);
            worker.RunWorkerCompleted += (sender, e) => this.ProgressReady?.Invoke((string)e.Result);
            worker.RunWorkerAsync();
        }

        private string remove(List<ICyromexInstall> packages, bool delete_configs, BackgroundWorker worker)
        {
            // Uninstalling may remove the log and config files, so they are collected first.
            this.tempfolder.Get_runtime_data_files();
            if (delete_configs)
            {
                foreach (string config_file in this.tempfolder.Config_files_list)
                {
                    if (File.Exists(config_file))
                    {
                        File.Delete(config_file);
                        this.log.Write("deleted config file " + config_file);
                    }
                }
            }

            for (int i = 0; i < packages.Count; i++)
            {
                ICyromexInstall package = packages[i];
                this.log.Write(package.Name_and_version);
                foreach (string file in package.InstalledFiles(worker))
                {
                    this.log.Write("    " + file);
                }
                this.NextPackageUninstall?.Invoke(package);
                this.log.Write("uninstalled " + package.Name + ": " + package.Uninstall());

                int percent = (i + 1) * 100 / packages.Count;
                if (worker != null)
                {
                    worker.ReportProgress(percent);
                }
                else
                {
                    this.ProgessUpdate?.Invoke(percent);
                }
            }
            return this.zip_file;
        }

        /// <summary>
        /// Zips the collected files and removes the temp folder. False when no zip was made.
        /// </summary>
        public bool Copy_info()
        {
            this.tempfolder.Get_runtime_data_files();
            bool zipped;
            try
            {
                zipped = this.tempfolder.Compress();
            }
            catch (Exception e)
            {
                this.log.Write(e.Message);
                zipped = false;
            }
            this.log.Write((zipped ? "zip file: " : "failed to create zip file: ") + this.zip_file);
            this.tempfolder.Dispose();
            return zipped;
        }
    }
}
