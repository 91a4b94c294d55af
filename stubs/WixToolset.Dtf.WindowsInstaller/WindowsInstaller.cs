// Stand-in for the Windows Installer (the WixToolset.Dtf.WindowsInstaller wrapper of Windows' msi.dll),
// which can't be had off Windows. It holds only the types and members that RuntimeRemover calls.
// It keeps its state where Windows keeps it, in the registry (Microsoft.Win32.Registry; under Mono
// a file-backed registry in $MONO_REGISTRY_PATH):
//   HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode}: the installed products
//     (WindowsInstaller = 1), with LocalPackage (the cached .msi) and the other product values;
//   HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\{ComponentId}:
//     one value per client product, named {ProductCode}, holding the component's key path.
// Packages (.msi) are read through Debian's libmsi (libmsi.so.0, from msitools), so SQL runs as written.
// It sends no message to the external UI handler.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WixToolset.Dtf.WindowsInstaller
{
    [Flags]
    public enum InstallLogModes
    {
        FatalExit = 1, Error = 1 << 1, Warning = 1 << 2, User = 1 << 3, Info = 1 << 4, ResolveSource = 1 << 5,
        OutOfDiskSpace = 1 << 6, ActionStart = 1 << 7, ActionData = 1 << 8, CommonData = 1 << 9, PropertyDump = 1 << 10,
        Verbose = 1 << 11, ExtraDebug = 1 << 12, LogOnlyOnError = 1 << 13
    }

    public enum InstallMessage { User, ActionStart, ActionData, Progress, Terminate }

    // Values as Windows' MessageBox results, which WPF's MessageBoxResult shares.
    public enum MessageResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public enum MessageButtons { }

    public enum MessageIcon { }

    public enum MessageDefaultButton { }

    public enum InstallUIOptions { Silent }

    public enum InstallState { Absent }

    public enum DatabaseOpenMode { ReadOnly }

    public enum UserContexts { Machine }

    public delegate MessageResult ExternalUIHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton);

    public class InstallerException : Exception
    {
        public InstallerException(string message) : base(message)
        {
        }
    }

    public static class Installer
    {
        // The stand-in shows no UI and sends no messages, so neither setting is kept.
        public static void SetExternalUI(ExternalUIHandler uiHandler, InstallLogModes messageFilter)
        {
        }

        /// <summary>
        /// Empty in this stub, so the level is not kept, while the Windows Installer applies it to
        /// the installer calls the process makes afterwards.
        /// </summary>
        public static void SetInternalUI(InstallUIOptions uiOptions)
        {
        }

        /// <summary>
        /// The session here only wraps the product's cached .msi from LocalPackage, opened
        /// read-only, where the Windows Installer opens a live installer session on the installed
        /// product.
        /// </summary>
        public static Session OpenProduct(string productCode)
        {
            return new Session(new ProductInstallation(productCode).LocalPackage);
        }

        /// <summary>
        /// Only removal is done: the product's key-path files, its component registrations and its
        /// product key are deleted.
        /// </summary>
        public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
        {
            // installLevel, installState and commandLine are never read here, so every call
            // removes the product, whereas the Windows Installer acts on the level, state and
            // properties it is given.
            if (!new ProductInstallation(productCode).IsInstalled)
            {
                throw new InstallerException("error 1605: this action is only valid for products that are currently installed");
            }
            foreach (ComponentInstallation component in ComponentInstallation.AllComponents)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ComponentInstallation.ComponentsKey + "\\" + component.ComponentCode, true))
                {
                    string client = ComponentInstallation.Client_value_name(key, productCode);
                    if (client == null)
                    {
                        continue;
                    }
                    // A key path of the form "02:\SOFTWARE\..." names a registry key, not a file.
                    string file = ((string)key.GetValue(client)).Replace('\\', Path.DirectorySeparatorChar);
                    if (!char.IsDigit(file, 0) && File.Exists(file))
                    {
                        File.Delete(file);
                    }
                    key.DeleteValue(client);
                    if (key.ValueCount == 0)
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(ComponentInstallation.ComponentsKey + "\\" + component.ComponentCode);
                    }
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(ProductInstallation.UninstallKey + "\\" + productCode);
        }
    }

    public class SourceList
    {
        internal SourceList(string packageName)
        {
            PackageName = packageName;
        }

        public string PackageName { get; private set; }
    }

    public class FeatureInstallation
    {
    }

    public class ProductInstallation
    {
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public ProductInstallation(string productCode)
        {
            ProductCode = productCode;
        }

        public static IEnumerable<ProductInstallation> AllProducts
        {
            get
            {
                List<ProductInstallation> products = new List<ProductInstallation>();
                foreach (string code in ComponentInstallation.Subkey_codes(UninstallKey))
                {
                    ProductInstallation product = new ProductInstallation(code);
                    if (product.value("WindowsInstaller") == "1")
                    {
                        products.Add(product);
                    }
                }
                return products;
            }
        }

        public string ProductCode { get; private set; }

        public bool IsInstalled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + "\\" + ProductCode))
                {
                    return key != null;
                }
            }
        }

        public string ProductName { get { return value("DisplayName"); } }

        public string Publisher { get { return value("Publisher"); } }

        public string InstallLocation { get { return value("InstallLocation"); } }

        public string InstallSource { get { return value("InstallSource"); } }

        public string LocalPackage { get { return value("LocalPackage"); } }

        public string ProductId { get { return value("ProductID"); } }

        public string RegCompany { get { return value("RegCompany"); } }

        public string RegOwner { get { return value("RegOwner"); } }

        public string AdvertisedLanguage { get { return value("Language"); } }

        public SourceList SourceList { get { return new SourceList(value("PackageName")); } }

        /// <summary>
        /// Always Machine in this stub, whatever the product, whereas the library reports the
        /// context the product is actually installed in.
        /// </summary>
        public UserContexts Context { get { return UserContexts.Machine; } }

        /// <summary>
        /// A per-machine product has no user.
        /// </summary>
        public string UserSid { get { return null; } }

        public Version ProductVersion
        {
            get
            {
                Version version;
                return Version.TryParse(value("DisplayVersion"), out version) ? version : null;
            }
        }

        public DateTime InstallDate
        {
            get
            {
                DateTime date;
                DateTime.TryParseExact(value("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                return date;
            }
        }

        public Uri UrlUpdateInfo
        {
            get
            {
                Uri url;
                return Uri.TryCreate(value("URLUpdateInfo"), UriKind.Absolute, out url) ? url : null;
            }
        }

        /// <summary>
        /// One empty object per row of the package's Feature table, so only the count carries
        /// meaning, while the library's FeatureInstallation names each feature and gives its state.
        /// </summary>
        public IEnumerable<FeatureInstallation> Features
        {
            get
            {
                List<FeatureInstallation> features = new List<FeatureInstallation>();
                using (Database db = new Database(LocalPackage, DatabaseOpenMode.ReadOnly))
                {
                    foreach (string feature in db.ExecuteStringQuery("SELECT `Feature` FROM `Feature`"))
                    {
                        features.Add(new FeatureInstallation());
                    }
                }
                return features;
            }
        }

        /// <summary>
        /// A value that is not set reads as "", as the Windows Installer gives it.
        /// </summary>
        private string value(string name)
        {
            object data = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + UninstallKey + "\\" + ProductCode, name, null);
            return data == null ? "" : data.ToString();
        }
    }

    public class ComponentInstallation
    {
        internal const string ComponentsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";

        public ComponentInstallation(string componentCode)
        {
            ComponentCode = componentCode;
        }

        public static IEnumerable<ComponentInstallation> AllComponents
        {
            get
            {
                return Array.ConvertAll(Subkey_codes(ComponentsKey), code => new ComponentInstallation(code));
            }
        }

        public string ComponentCode { get; private set; }

        public IEnumerable<ProductInstallation> ClientProducts
        {
            get
            {
                List<ProductInstallation> clients = new List<ProductInstallation>();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ComponentsKey + "\\" + ComponentCode))
                {
                    foreach (string name in key == null ? new string[0] : key.GetValueNames())
                    {
                        ProductInstallation product = new ProductInstallation(name.ToUpperInvariant());
                        if (product.IsInstalled)
                        {
                            clients.Add(product);
                        }
                    }
                }
                return clients;
            }
        }

        /// <summary>
        /// The first installed client product, or null when the component has none.
        /// </summary>
        public ProductInstallation Product
        {
            get
            {
                foreach (ProductInstallation product in ClientProducts)
                {
                    return product;
                }
                return null;
            }
        }

        /// <summary>
        /// The key path that Product registered.
        /// </summary>
        public string Path
        {
            get
            {
                ProductInstallation product = Product;
                if (product == null)
                {
                    return null;
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ComponentsKey + "\\" + ComponentCode))
                {
                    return (string)key.GetValue(Client_value_name(key, product.ProductCode));
                }
            }
        }

        /// <summary>
        /// The GUIDs that name the subkeys of an HKLM key, in upper case as Windows writes them.
        /// </summary>
        internal static string[] Subkey_codes(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? new string[0] : Array.ConvertAll(key.GetSubKeyNames(), name => name.ToUpperInvariant());
            }
        }

        /// <summary>
        /// Windows ignores the case of the value names.
        /// </summary>
        internal static string Client_value_name(RegistryKey key, string productCode)
        {
            return key == null ? null : Array.Find(key.GetValueNames(), name => string.Equals(name, productCode, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ComponentInfo
    {
        internal ComponentInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Session
    {
        internal Session(string packagePath)
        {
            Database = new Database(packagePath, DatabaseOpenMode.ReadOnly);
        }

        public Database Database { get; private set; }

        public IEnumerable<ComponentInfo> Components
        {
            get
            {
                List<ComponentInfo> components = new List<ComponentInfo>();
                foreach (string name in Database.ExecuteStringQuery("SELECT `Component` FROM `Component`"))
                {
                    components.Add(new ComponentInfo(name));
                }
                return components;
            }
        }

        public void Close()
        {
            Database.Dispose();
        }
    }

    /// <summary>
    /// Field values of a query's ? parameters.
    /// </summary>
    public class Record
    {
        internal readonly object[] Fields;

        public Record(int fieldCount)
        {
            Fields = new object[fieldCount];
        }

        public Record(params object[] fields)
        {
            Fields = fields;
        }
    }

    /// <summary>
    /// A package opened through libmsi. Each query gives its fields as strings, row after row.
    /// </summary>
    public class Database : IDisposable
    {
        private const string libmsi = "libmsi.so.0";
        private const uint readOnly = 1;
        private IntPtr handle;

        public Database(string filePath, DatabaseOpenMode openMode)
        {
            IntPtr error;
            handle = libmsi_database_new(filePath, readOnly, null, out error);
            check(handle != IntPtr.Zero, error, filePath);
        }

        public string[] ExecuteStringQuery(string sql)
        {
            return query(sql, null).ToArray();
        }

        public string[] ExecuteQuery(string sql, Record record)
        {
            return query(sql, record).ToArray();
        }

        /// <summary>
        /// The first field of the first row, or null when there is no row.
        /// </summary>
        public object ExecuteScalar(string sql, Record record)
        {
            List<string> values = query(sql, record);
            return values.Count == 0 ? null : values[0];
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                g_object_unref(handle);
                handle = IntPtr.Zero;
            }
        }

        private List<string> query(string sql, Record record)
        {
            List<string> values = new List<string>();
            IntPtr error;
            IntPtr query = libmsi_query_new(handle, sql, out error);
            check(query != IntPtr.Zero, error, sql);
            IntPtr parameters = IntPtr.Zero;
            try
            {
                if (record != null && record.Fields.Length > 0)
                {
                    parameters = libmsi_record_new((uint)record.Fields.Length);
                    for (int i = 0; i < record.Fields.Length; i++)
                    {
                        if (record.Fields[i] is int)
                        {
                            libmsi_record_set_int(parameters, (uint)i + 1, (int)record.Fields[i]);
                        }
                        else if (record.Fields[i] != null)
                        {
                            libmsi_record_set_string(parameters, (uint)i + 1, record.Fields[i].ToString());
                        }
                    }
                }
                check(libmsi_query_execute(query, parameters, out error), error, sql);
                IntPtr row;
                while ((row = libmsi_query_fetch(query, out error)) != IntPtr.Zero)
                {
                    uint count = libmsi_record_get_field_count(row);
                    for (uint field = 1; field <= count; field++)
                    {
                        IntPtr text = libmsi_record_get_string(row, field);
                        values.Add(text == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(text));
                        g_free(text);
                    }
                    g_object_unref(row);
                }
                // The end of the rows is told by an error "no more items".
                if (error != IntPtr.Zero)
                {
                    g_error_free(error);
                }
            }
            finally
            {
                if (parameters != IntPtr.Zero)
                {
                    g_object_unref(parameters);
                }
                g_object_unref(query);
            }
            return values;
        }

        private static void check(bool ok, IntPtr error, string what)
        {
            if (ok)
            {
                return;
            }
            string message = what;
            if (error != IntPtr.Zero)
            {
                // GError: a 32-bit domain, a 32-bit code, then the message.
                message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8)) + ": " + what;
                g_error_free(error);
            }
            throw new InstallerException(message);
        }

        [DllImport(libmsi)]
        private static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);

        [DllImport(libmsi)]
        private static extern IntPtr libmsi_query_new(IntPtr database, string query, out IntPtr error);

        [DllImport(libmsi)]
        private static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);

        [DllImport(libmsi)]
        private static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);

        [DllImport(libmsi)]
        private static extern IntPtr libmsi_record_new(uint count);

        [DllImport(libmsi)]
        private static extern bool libmsi_record_set_string(IntPtr record, uint field, string value);

        [DllImport(libmsi)]
        private static extern bool libmsi_record_set_int(IntPtr record, uint field, int value);

        [DllImport(libmsi)]
        private static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);

        [DllImport(libmsi)]
        private static extern uint libmsi_record_get_field_count(IntPtr record);

        [DllImport("libgobject-2.0.so.0")]
        private static extern void g_object_unref(IntPtr instance);

        [DllImport("libglib-2.0.so.0")]
        private static extern void g_free(IntPtr memory);

        [DllImport("libglib-2.0.so.0")]
        private static extern void g_error_free(IntPtr error);
    }
}
