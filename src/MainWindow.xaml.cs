/*
 * Lists the installed runtime packages as ticked boxes and, when Start is pressed, hands the
 * ticked ones to a Remover that works through them on a worker thread. The Remover's events report
 * when each package starts, the overall percent, and the finished target. Each handler moves its
 * update onto the UI thread to change the status text or the progress bar.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RuntimeRemover
{
    /// <summary>
    /// Window mode: the same work as RunSilent, on the packages the user checks.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Remover remover;

        public MainWindow()
        {
            InitializeComponent();

            this.remover = new Remover();
            this.remover.NextPackageUninstall += new currentPackageUninstall(this.uninstall_NextPackage);
            this.remover.ProgessUpdate += new progress(this.remover_ProgessUpdate);
            this.remover.ProgressReady += new progressReady(this.remover_ProgressReady);

            foreach (ICyromexInstall package in this.remover.CyromexInstallations)
            {
                // Tag carries the package itself, so start_Click can read it back from the ticked
                // box without a lookup.
                this.packages.Items.Add(new CheckBox { Content = package.Name_and_version, Tag = package, IsChecked = true });
            }
            if (this.remover.CyromexInstallations.Count == 0)
            {
                this.status.Text = "No Installed runtime packages found.";
                // With no package found, Start stays disabled, so start_Click never runs on an
                // empty list.
                this.start.IsEnabled = false;
            }
        }

        private void start_Click(object sender, RoutedEventArgs e)
        {
            List<ICyromexInstall> selectedPackages = new List<ICyromexInstall>();
            foreach (CheckBox item in this.packages.Items)
            {
                // IsChecked is a nullable bool; comparing it with true counts only boxes that are
                // actually ticked.
                if (item.IsChecked == true)
                {
                    selectedPackages.Add((ICyromexInstall)item.Tag);
                }
            }
            if (selectedPackages.Count == 0)
            {
                return;
            }
            // Start is never enabled again here, so one window runs the removal at most once.
            this.start.IsEnabled = false;
            this.remover.Get_installed_files_in_background(selectedPackages, this.delete_configs.IsChecked == true);
        }

        // The events below come from the worker's thread.
        private void uninstall_NextPackage(ICyromexInstall package)
        {
            this.show_status("uninstall " + package.Name);
            if (package is MSIInstallation)
            {
                MSIInstallation msi_pkg = package as MSIInstallation;
                // The package's own message events are wired only when its uninstall begins, so
                // its messages then reach the status line.
                msi_pkg.NewMsiMessage += new msiMessage(this.show_status);
                msi_pkg.MsiProgessUpdate += new msiProgress(this.show_status);
            }
            else if (package is SDAInstallation)
            {
                (package as SDAInstallation).NewMsiMessage += new msiMessage(this.show_status);
            }
        }

        private void show_status(string message)
        {
            // Invoke runs the update on the UI thread and blocks the worker until it is done.
            this.Dispatcher.Invoke(() => this.status.Text = message);
        }

        private void remover_ProgessUpdate(int percent)
        {
            this.Dispatcher.Invoke(() => this.progress_bar.Value = percent);
        }

        private void remover_ProgressReady(string target)
        {
            // Copy_info runs here on the UI thread; on success the status shows the target passed
            // by the event, otherwise an error text.
            this.Dispatcher.Invoke(() => this.status.Text = this.remover.Copy_info() ? target : "failed to create zip file!");
        }
    }
}
