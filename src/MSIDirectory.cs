using System;
using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace RuntimeRemover
{
    /// <summary>
    /// The target folder of a component, resolved from the Component and Directory tables of a
    /// package.
    /// </summary>
    public class MSIDirectory
    {
        private readonly string resolved_directory;

        public MSIDirectory(string package, string componentCode)
        {
            using (Database db = new Database(package, DatabaseOpenMode.ReadOnly))
            {
                string directory = (string)db.ExecuteScalar("SELECT `Directory_` FROM `Component` WHERE `ComponentId` = ?", new Record(componentCode));
                string path = "";
                // Each level adds its target name in front, until a system folder or the root ends
                // the walk.
                while (!string.IsNullOrEmpty(directory))
                {
                    string system_folder = Util.ResolveSytemFolders(directory);
                    if (system_folder != directory)
                    {
                        path = Path.Combine(system_folder, path);
                        break;
                    }
                    if (directory == "TARGETDIR")
                    {
                        path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), path);
                        break;
                    }
                    string[] row = db.ExecuteQuery("SELECT `Directory_Parent`, `DefaultDir` FROM `Directory` WHERE `Directory` = ?", new Record(directory));
                    // DefaultDir is "target:source", each part "short|long" or one name.
                    string target = row[1].Split(':')[0];
                    target = target.Substring(target.IndexOf('|') + 1);
                    if (target != ".")
                    {
                        path = Path.Combine(target, path);
                    }
                    directory = row[0];
                }
                this.resolved_directory = path;
            }
        }

        public string ResolvedDirectory
        {
            get { return this.resolved_directory; }
        }
    }
}
