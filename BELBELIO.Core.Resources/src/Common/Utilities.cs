/*
 * Static helpers shared across the app for locating files, loading WPF pack resources, building
 * title and version text, launching processes, clearing form inputs and reading session and group
 * details. Resource lookups go through ResourceExists. It builds and caches a lowercased set of
 * the keys in the assembly's ".g" resource set, per assembly and culture. getResourceImage relies
 * on that set to choose between the requested image and a fallback. File, resource and process
 * failures are mostly reported through NotificationService rather than thrown, and callers then
 * see null or an empty string. Get_Title reads the shared MainWindow field, so its result depends
 * on whether that field has been assigned.
 */
using Microsoft.Win32;
using BELBELIO.Core.Resources.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using MessageBox = System.Windows.MessageBox;

namespace BELBELIO.Core.Resources.Common
{
    public class Utilities
    {
        /// <summary>
        /// Shared reference to the main window; Get_Title reads its Title first, so until this is
        /// assigned the title falls back to ProjectName or assembly names.
        /// </summary>
        public static Views.MainWindow MainWindow;
        public static Views.MainTabView Tab_Module;

        //General
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Second choice for Get_Title when the window is unset or its title is blank; underscores
        /// are turned into spaces there as well.
        /// </summary>
        public static string? ProjectName { get; set; }
        /// <summary>
        /// Starts true, and nothing in this class sets it, so the code that finishes startup has to
        /// clear it.
        /// </summary>
        public static bool Application_Loading = true;

        /// <summary>
        /// Captured once when the class is first used, so it keeps the identity of that moment;
        /// Version_Information reads its name.
        /// </summary>
        public static WindowsPrincipal WindowsPrincipal = new(WindowsIdentity.GetCurrent());

        /// <summary>
        /// Guards the dictionaries and sets inside the table below, which are plain collections and
        /// must not be read and filled by two threads at once.
        /// </summary>
        private static readonly object ResourceCacheLock = new();
        /// <summary>
        /// Maps each assembly to culture name to its lowercased resource keys; the weak table lets
        /// an entry go away with its assembly instead of keeping the assembly alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Assembly, Dictionary<string, HashSet<string>>> ResourcePathsByAssembly = new();

        /// <summary>
        /// Recomputed on every access, so each read calls ResolveExeFileInfo again.
        /// </summary>
        public static FileInfo exeFileInfo => ResolveExeFileInfo();
        /// <summary>
        /// Folder of the resolved executable, or an empty string when FileInfo reports no
        /// directory, as for a root path.
        /// </summary>
        public static string exeFilePath => exeFileInfo.DirectoryName ?? string.Empty;

        private static FileInfo ResolveExeFileInfo()
        {
            var processPath = Environment.ProcessPath ?? string.Empty;
            var processName = Path.GetFileNameWithoutExtension(processPath);
            // Under the dotnet host the process path points at the host itself, such as C:\Program
            // Files\dotnet\dotnet.exe, so the entry assembly's location is used instead when one
            // is available.
            if (string.Equals(processName, "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                var entryPath = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrWhiteSpace(entryPath))
                {
                    processPath = entryPath;
                }
            }

            return new FileInfo(processPath);
        }

        /// <summary>
        /// Unlike exeFilePath this does no host check and uses the runtime's base directory as
        /// reported by AppContext.
        /// </summary>
        public static string ResolveAppBaseDirectory()
            => AppContext.BaseDirectory;

        /// <summary>
        /// Returns the first existing match, in this order: this assembly's folder, the process
        /// executable's folder, the path as given relative to the working directory, then Documents
        /// and TEMP when enabled. With no match it returns fileName unchanged when
        /// includeSearchInResponse is true, otherwise an empty string. For example,
        /// FindFilePath("cfg.json", includeSearchInResponse: false) with no copy anywhere gives "".
        /// </summary>
        public static string FindFilePath(string fileName, bool includePersonal = false, bool includeTemp = false, bool includeSearchInResponse = true)
        {
            string response = "";

            // --- 1) Assembly folder (useful for ASP.NET / hosted / DLL scenarios) ---
            if (response == "")
            {
                // Errors while building this path are swallowed, so the search continues with the
                // next location.
                try
                {
                    FileInfo assemblyInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                    if (File.Exists($"{assemblyInfo.Directory}\\{fileName}"))
                    {
                        response = $"{assemblyInfo.Directory}\\{fileName}";
                    }
                }
                catch { }
            }

            // --- 2) Process executable folder ---
            if (response == "")
            {
                try
                {
                    FileInfo exeInfo = new FileInfo(Environment.ProcessPath ?? "");
                    if (File.Exists($"{exeInfo.Directory}\\{fileName}"))
                    {
                        response = $"{exeInfo.Directory}\\{fileName}";
                    }
                }
                catch { }
            }

            // --- 2.5) Absolute/relative path from current working directory ---
            if (response == "")
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        // Normalised to a full path so callers get the same absolute form as the
                        // folder-based hits.
                        response = Path.GetFullPath(fileName);
                    }
                }
                catch { }
            }

            // --- 3) Personal documents ---
            if (response == "" && includePersonal)
            {
                // Unlike the steps above, this and the TEMP step have no try/catch, so an
                // exception here reaches the caller.
                FileInfo personalInfo = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                if (File.Exists($"{personalInfo.FullName}\\{fileName}"))
                {
                    response = $"{personalInfo.FullName}\\{fileName}";
                }
            }

            // --- 4) Temp folder ---
            if (response == "" && includeTemp)
            {
                if (File.Exists(Environment.GetEnvironmentVariable("TEMP") + "\\" + fileName))
                {
                    response = Environment.GetEnvironmentVariable("TEMP") + "\\" + fileName;
                }
            }

            // --- 5) Last fallback ---
            if (response == "" && includeSearchInResponse)
            {
                response = fileName;
            }

            return response;
        }

        //File Operation
        public static void backupFile(string? filePath)
        {
            // Null, empty or nonexistent paths return silently; only copy errors are reported.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                string? directory = Path.GetDirectoryName(filePath);
				if (directory == null) directory = string.Empty;
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string extension = Path.GetExtension(filePath);
                // Inserts .bak before the extension, so C:\data\app.json becomes
                // C:\data\app.bak.json; a bare file name gets its backup in the working directory.
                string backupFileName = Path.Combine(directory, fileName + ".bak" + extension);
                // Overwrite is true, so each call replaces the previous backup rather than keeping
                // a history.
                File.Copy(filePath, backupFileName, true);
            }
            catch (Exception ex)
            {
                // Reported to the user instead of thrown, so the caller cannot tell from the call
                // whether a backup now exists.
                NotificationService.Notifications.Raise($"Failed to backup file {filePath}: {ex.Message}", NotificationService.AlertLevel.GeneralError, "BELBELIO Alert", null, false, false);
            }
        }

        //Resource Operations
        public static Uri? packURI(string imagepath)
        {
            // An empty path returns null rather than a URI pointing at the assembly root.
            if (string.IsNullOrEmpty(imagepath))
            {
                return null;
            }
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name ?? "";
            return new Uri("pack://application:,,,/" + assemblyName + ";component/" + imagepath);
        }

        public static BitmapImage? getResourceImage(string? path, string defaultpath = "")
        {
            // An empty default falls back to the built-in error image, so a missing resource still
            // has something to show.
            if (string.IsNullOrEmpty(defaultpath))
            {
                defaultpath = "Resources/Assets/Images/error_image.png";
            }

            BitmapImage? bitmapImage = null;
            try
            {
                // Checked against the cached resource keys first, so a missing path switches to
                // the default image instead of ending in the catch.
                if (ResourceExists(path??""))
                {
                    bitmapImage = new BitmapImage(packURI(path ?? ""));
                }
                else
                {
                    // The default path itself is not checked, so a missing default ends in the
                    // catch with a null result.
                    bitmapImage = new BitmapImage(packURI(defaultpath));
                }
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Failed to load resource image {path}: {ex.Message}", NotificationService.AlertLevel.GeneralError, "BELBELIO Alert", null, false, false);
            }
            // Null only when loading failed and a notification was raised.
            return bitmapImage;
        }

        /// <summary>
        /// Reads an embedded manifest resource as text. An empty NameSpace leaves a leading dot in
        /// the built name. A missing resource or any error yields an empty string.
        /// </summary>
        public static string getResourceText(string path, string NameSpace = "")
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Example: NameSpace "BELBELIO.Core.Resources" with path "Assets/Text/help.txt"
                // gives "BELBELIO.Core.Resources.Assets.Text.help.txt".
                string resourceName = NameSpace + "." + path.Replace("/", ".");
                using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
        {
                    // A null stream means no resource has that exact name; this case is not
                    // reported and falls through to the empty result.
                    if (stream != null)
						{
                        using (StreamReader reader = new(stream))
						{
                            return reader.ReadToEnd();
						}
                    }
                }
            }
            catch (Exception ex)
			{
                NotificationService.Notifications.Raise($"Failed to load resource text from {path}: {ex.Message}", NotificationService.AlertLevel.GeneralError, "BELBELIO Alert", null, false, false);
            }
            return "";
        }

        public static bool ResourceExists(string resourcePath)
        {
            // Checks the assembly that contains this class.
            return ResourceExists(Assembly.GetExecutingAssembly(), resourcePath);
        }

        /// <summary>
        /// The comparison ignores case, because both the cached keys and the requested path are
        /// lowercased with invariant rules. Keys are cached per culture name because
        /// GetResourcePaths reads the set for the current culture. The first call for a culture
        /// enumerates every resource while holding the lock.
        /// </summary>
        public static bool ResourceExists(Assembly assembly, string resourcePath)
        {
            string cultureKey = Thread.CurrentThread.CurrentCulture.Name;
            lock (ResourceCacheLock)
            {
                Dictionary<string, HashSet<string>> cultureCache = ResourcePathsByAssembly.GetOrCreateValue(assembly);
                if (!cultureCache.TryGetValue(cultureKey, out HashSet<string>? resourcePaths))
                {
                    resourcePaths = GetResourcePaths(assembly)
                        .Cast<string>()
                        .Select(path => path.ToLowerInvariant())
                        .ToHashSet();
                    // Add cannot meet a duplicate key, because the lookup and the insert run under
                    // the same lock.
                    cultureCache.Add(cultureKey, resourcePaths);
                }
                return resourcePaths.Contains(resourcePath.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Raw resource keys, one per line with a trailing newline, without lowercasing or caching.
        /// </summary>
        public static string listResourcePaths()
        {
            string listResourcePaths = "";
            foreach (string i in GetResourcePaths(Assembly.GetExecutingAssembly()).Cast<string>())
			{
                listResourcePaths +=  i + Environment.NewLine;
            }
            return listResourcePaths;
        }


        // It's a bit of a hack, but fast
        public static IEnumerable<object> GetResourcePaths(Assembly assembly)
        {
            // Iterator: nothing runs until enumeration starts, and the finally that releases the
            // ResourceManager runs when the loop ends or the enumerator is disposed, as foreach
            // and ToHashSet do.
            var currentCulture = Thread.CurrentThread.CurrentCulture;

            // WPF builds compile XAML and Resource items into the set named <assembly>.g, so its
            // keys are the component paths that pack URIs refer to.
            var resourceName = assembly.GetName().Name + ".g";

            var resourceManager = new ResourceManager(resourceName, assembly);

            try
            {
                // createIfNotExists and tryParents are both true, so a culture without its own set
                // falls back to its parent cultures and the neutral set.
                var resourceSet = resourceManager.GetResourceSet(currentCulture, true, true);

                if (resourceSet != null)
                {
                    foreach (DictionaryEntry entry in resourceSet)
                    {
                        yield return entry.Key;
                    }
                }
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
        }

        public static string GetManifestResourceNames()
        {
            string? fullname = "";
            // Embedded manifest resource names, each followed by a newline; these are the names
            // getResourceText has to reproduce.
            foreach (string manifestResourceName in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                fullname += manifestResourceName + Environment.NewLine;
            }
            return fullname;
        }

        //Version
        public static string Get_Title(bool includeVersion = false)
        {
            // Prefer what the app actually produced (EXE case), then fall back to the configured name (WASM/libs),
            // then assembly name.
            string productName = MainWindow?.Title;

            if (string.IsNullOrWhiteSpace(productName))
                productName = ProjectName
                    ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name
                    ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
                    ?? string.Empty;

            productName = productName.Replace("_", " ");

            return includeVersion ? $"{productName} {Version_Number(true)}" : productName;
        }

        /// <summary>
        /// Two lines: the machine name with the user captured at startup, then the version with its
        /// "Local Build: " prefix.
        /// </summary>
        public static string Version_Information() => $"Env: {System.Environment.MachineName} ({WindowsPrincipal.Identity.Name}){Environment.NewLine}{Version_Number(false)}{Environment.NewLine}";

        public static string Version_Number(bool numberOnly = false)
        {
            // Use the assembly version, with a placeholder when it is unavailable.
            string? version =
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            version ??= "ND-0.0.0.0";

            return numberOnly
                ? version
                : $"Local Build: {version}";
        }


        private static string get_rootexePath()
        {
            // Without a process path the Documents folder is treated as if it were a file, so the
            // directory returned is the folder that contains Documents.
            FileInfo exeFileInfo = new FileInfo(Environment.ProcessPath != null ? Environment.ProcessPath.ToString() : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            return exeFileInfo.DirectoryName;
        }

        // Registry check method
        public static bool KeyExists(RegistryHive hive, string keyPath)
        {
            try
            {
                // RegistryView.Default follows the process bitness, so on 64-bit Windows a 32-bit
                // process may see redirected keys.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey? subKey = baseKey.OpenSubKey(keyPath))
                {
                    // Only existence is tested; the subkey is opened read-only and disposed
                    // straight away.
                    return subKey != null;
                }
            }
            catch
            {
                return false; // Return false if there is a permission issue or other exceptions
            }
        }

        //Process
        public static Process? RunProcessEx(string FilePath, string Username = "", string? Password = null, bool Impersonate = false, string? Arguments = null, int Delay = 0)
        {
            // Returned to the caller only when the first start succeeds; otherwise it stays null.
            Process? backProcess = null;
            bool success = false;
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = FilePath,
                Arguments = Arguments ?? "",
                UseShellExecute = false,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            };

            // Credentials are set only with Impersonate and a non-empty name; a null or empty
            // Password becomes an empty SecureString.
            if (Impersonate && !string.IsNullOrEmpty(Username))
            {
                startInfo.UserName = Username;
                startInfo.Password = ConvertToSecureString(Password);
                startInfo.UseShellExecute = false;
            }

            try
            {
                Process process = new Process { StartInfo = startInfo };
                process.Start();
                if (Delay > 0)
                {
                    // The sleep blocks the calling thread, so a UI caller freezes for Delay
                    // milliseconds.
                    Thread.Sleep(Delay);
                }
                backProcess = process;
                success = true;
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise(ex.Message, NotificationService.AlertLevel.AlertError, "BELBELIO Alert", null, false, true);
                success = false;
            }

            // The retry depends on Username and Password, not on Impersonate, and starts through
            // the shell without credentials. Its process is not returned, so the caller still
            // receives null even when the retry starts.
            if (!success && !string.IsNullOrEmpty(Username) && Password != null)
            {
                try
                {
                    NotificationService.Notifications.Raise("Impersonation failed. Prompting credentials.", NotificationService.AlertLevel.General, "BELBELIO Alert", null, false, true);
                    startInfo.UserName = "";
                    startInfo.Password = null;
                    startInfo.UseShellExecute = true;

                    Process process = new Process { StartInfo = startInfo };
                    process.Start();
                }
                catch (Exception ex)
                {
                    NotificationService.Notifications.Raise(ex.Message, NotificationService.AlertLevel.AlertError, "BELBELIO Alert", null, false, true);
                }
            }
            return backProcess;
        }

        private static SecureString ConvertToSecureString(string? password)
		{
            // Empty input gives a new, still-writable SecureString, while other input is copied
            // character by character and then made read-only.
            if (string.IsNullOrEmpty(password))
			{
                return new SecureString();
            }

            SecureString secureString = new();

            foreach (char c in password ?? "")
			{
                secureString.AppendChar(c);
            }

            secureString.MakeReadOnly();
            return secureString;
        }

        public static void ClearForm(DependencyObject obj)
        {
            // Depth-first walk of the visual tree in which each child is cleared by type and then
            // searched, so nested panels and templates are reached too. Combo and list boxes go
            // back to their first item rather than to no selection.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is TextBox textBox)
                {
                    textBox.Clear();
                }
                if (child is PasswordBox passwordBox)
                {
                    passwordBox.Clear();
                }
                if (child is RichTextBox richTextBox)
                {
                    richTextBox.Document.Blocks.Clear();
                }
                if (child is ComboBox comboBox)
                {
                    comboBox.SelectedIndex = 0;
                }
                if (child is CheckBox checkBox)
                {
                    checkBox.IsChecked = false;
                }
                if (child is ListBox listBox)
                {
                    listBox.SelectedIndex = 0;
                }

                // Recursive call for child elements
                ClearForm(child);
            }
        }

        public static bool _isUserLoggedIn()
        {
            // Defaults to true, so an exception in either check reports a logged-in user.
            bool isUserLoggedIn = true;

            try
            {
                // Check if registry key exists
                if (KeyExists(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlset\Control\MiniNT"))
                {
                    // A MiniNT key under SYSTEM returns true without looking at processes.
                    return true;
                }

                // Fallback to Explorer process check
                if (Process.GetProcessesByName("explorer").Length == 0)
                {
                    // Only the absence of every explorer process, in any session, makes the result
                    // false.
                    isUserLoggedIn = false;
                }
            }
            catch (Exception)
            {
            }

            return isUserLoggedIn;
        }

        public static string listGroups()
        {
            // One group per line; a group whose SID cannot be translated to an account name is
            // listed by its SID string instead.
            string listGroups = "";
            using WindowsIdentity groupIdentity = WindowsIdentity.GetCurrent();
            if (groupIdentity.Groups != null)
            {
                foreach (IdentityReference group in groupIdentity.Groups)
                {
                    try
                    {
                        IdentityReference groupName = group.Translate(typeof(NTAccount));
                        listGroups = listGroups + groupName.ToString() + Environment.NewLine;
                    }
                    catch (Exception)
                    {
                        listGroups = listGroups + group?.ToString() + Environment.NewLine;
                    }
                }
            }
            return listGroups;
        }
    }
}
