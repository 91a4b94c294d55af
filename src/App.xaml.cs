/*
 * Starts the program either as a console run or as a dialog, and loads referenced assemblies from
 * embedded resources when normal probing does not find them. The static constructor registers the
 * resolver before any startup code runs. A named mutex lets only the first instance do any work.
 * Command-line arguments decide between the silent path and the main window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace RuntimeRemover
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Registering in the static constructor means the very first load of an embedded
        /// dependency already goes through ResolveAssembly.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Matches the simple name plus .dll against the end of each resource name, so a
            // request for Foo, Version=1.0 finds a resource such as App.Foo.dll; returning null
            // lets the load fail as usual.
            string resourceName = new AssemblyName(args.Name).Name + ".dll";
            string resource = Array.Find(Assembly.GetExecutingAssembly().GetManifestResourceNames(), element => element.EndsWith(resourceName));
            if (resource == null)
            {
                return null;
            }

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return Assembly.Load(assemblyData);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew = true;
            string obj_name = "Cytador Utility Uninstaller.exe";
            // Only the instance that creates the named mutex proceeds; a second instance skips
            // straight to shutdown.
            using (Mutex mutex = new Mutex(true, obj_name, out createdNew))
            {
                if (createdNew)
                {
                    if (e.Args.Length != 0)
                    {
                        // The result of attaching is ignored; without a parent console, RunSilent
                        // output simply goes nowhere visible.
                        AttachConsole(ATTACH_PARENT_PROCESS); //CMD-Modus
                        new RunSilent(e.Args);
                    }
                    else
                    {
                        new MainWindow().ShowDialog();
                    }
                }
            }
            if (Current != null)
            {
                Current.Shutdown();
            }
        }
    }
}
