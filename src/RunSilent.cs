/*
 * Runs the removal without a window, writing progress to the console. The constructor creates a
 * Remover, hooks its per-package event, and calls run. run checks for --silent and either prints
 * usage or passes every installation the remover found to Get_installed_files. The text that
 * returns goes to the ready handler, which builds the archive through Copy_info and records the
 * outcome in return_value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RuntimeRemover
{
    public class RunSilent
    {
        private Remover remover;
        
        /// <summary>
        /// Codes as set here: 100 while running and after usage output, 1 when nothing is
        /// installed, 0 after a successful archive, 2 when the archive could not be made. Only the
        /// empty case hands it to Shutdown.
        /// </summary>
        private int return_value;

        public RunSilent(string[] args)
        {
            return_value = 1;

            this.remover = new Remover();
            remover.NextPackageUninstall += new currentPackageUninstall(this.uninstall_NextPackage);

            this.run(args);
        }

        private int run(string[] args)
        {
            this.return_value = 100;

            // App creates this class only for a non-empty argument list, so this check matters
            // only for direct use.
            if (args.Length >= 1)
            {
                // The command line has no option that changes this; silent runs always pass true.
                bool delete_configs = true;

                // Only the presence of --silent anywhere in args matters and other arguments are
                // ignored, so foo --silent still runs the removal.
                if (args.Contains("--silent"))
                {
                    if (this.remover.CyromexInstallations.Count == 0)
                    {
                        Console.WriteLine("No Installed runtime packages found.\r\n");
                        this.return_value = 1;
                        System.Windows.Application.Current?.Shutdown(this.return_value);
                    }
                    else
                    {
                        this.start(remover.CyromexInstallations, delete_configs);
                    }

                }
                else
                {
                    this.print_usage();
                }
            }
            return this.return_value;
        }

        private void start(List<ICyromexInstall> selectedPackages, bool delete_configs)
        {
            // Handlers are attached before the work starts so that events raised during it are
            // received.
            this.remover.ProgessUpdate += new progress(this.remover_ProgessUpdate);
            this.remover.ProgressReady += new progressReady(this.remover_ProgressReady);

            // The text returned by Get_installed_files is passed to the ready handler directly, so
            // the archive step runs right after the removal.
            this.remover_ProgressReady(this.remover.Get_installed_files(selectedPackages, delete_configs));
        }

        private void remover_ProgressReady(string target)
        {
            Console.WriteLine("\r\n" + target);
            if (!this.remover.Copy_info())
            {
                Console.WriteLine("\r\nfailed to create zip file!");
                this.return_value = 2;
            }
            else
            {
                this.return_value = 0;
            }
            // Removing a new delegate with the same target and method detaches the earlier
            // subscription, because delegate removal compares by target and method.
            this.remover.ProgessUpdate -= new progress(this.remover_ProgessUpdate);
            this.remover.ProgressReady -= new progressReady(this.remover_ProgressReady);

            Console.WriteLine("\r\nProcess finished.");
        }

        private void remover_ProgessUpdate(int percent)
        {
        }

        private void uninstall_NextPackage(ICyromexInstall package)
        {
            // MSIInstallation packages get both a message handler and a progress handler,
            // SDAInstallation packages get only the message handler, and any other package type
            // gets no handlers.
            if (package is MSIInstallation)
            {
                MSIInstallation msi_pkg = package as MSIInstallation;
                Console.WriteLine("\r\nuninstall " + package.Name + "\r\n");
                msi_pkg.NewMsiMessage += new msiMessage(this.selected_NewMsiMessage);
                msi_pkg.MsiProgessUpdate += new msiProgress(this.selected_MsiProgessUpdate);
            }

            else if (package is SDAInstallation)
            {
                SDAInstallation sda_pkg = package as SDAInstallation;
                Console.WriteLine("\r\nuninstall " + package.Name + "\r\n");
                sda_pkg.NewMsiMessage += new msiMessage(this.selected_NewMsiMessage);
            }
        }

        //Handle Util-Package message events
        private void selected_NewMsiMessage(string message)
        {
            if (message != null)
            {
                message = message.Substring(message.LastIndexOf(". ") + 2);
                message = message.Replace(">", " ");
            }
        }

        private void selected_MsiProgessUpdate(string message)
        {
        }

        private void print_usage()
        {
            Console.WriteLine("\r\n" + "\r\n" + Assembly.GetExecutingAssembly().GetName().Name + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("--------------------------------------");
            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Name + ".exe --silent");
            System.Windows.Application.Current?.Shutdown();
        }
    }
}
