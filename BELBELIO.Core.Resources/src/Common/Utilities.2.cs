/*
 * Static helpers for a WPF desktop application: finding files on disk, making backups, reading
 * embedded WPF and manifest resources, building title and version text, reading the registry,
 * launching processes under other credentials, resetting form controls and inspecting the current
 * Windows user. Most helpers catch their own errors, report them through NotificationService, and
 * return null, false or an empty string instead of throwing. Resource lookups share one lazily
 * built, lower-cased set of keys read from the assembly's ".g" resource set. Get_Title reads the
 * static MainWindow and ProjectName, so its result depends on what was assigned to them before the
 * call.
 */
global using BELBELIO.Core.Resources.Services;
using BELBELIO.Core.Resources.Views;
using static BELBELIO.Core.Resources.Services.NotificationService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;
using System.Resources;
using Microsoft.Win32;


namespace BELBELIO.Core.Resources.Common;

/// <summary>
/// Utilities class provides various utility methods and properties for the BELBELIO application.
/// </summary>
public class Utilities
{
    // Static references
    public static MainWindow MainWindow;
    public static MainTabView Tab_Module;

    public static bool Application_Loading = true;
    /// <summary>
    /// Built once, when the class is first used, from the identity running the process;
    /// Version_Information reads its user name from here.
    /// </summary>
    public static WindowsPrincipal WindowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

    // File and Path Operations
    public static FileInfo get_exeFileInfo()
    {
        // A null ProcessPath becomes an empty string here, and FileInfo does not accept an empty
        // path.
        var exePath = Environment.ProcessPath ?? string.Empty;
        return new FileInfo(exePath);
    }

    public static string get_exeFilePath()
    {
        return get_exeFileInfo().DirectoryName ?? string.Empty;
    }

    /// <summary>
    /// Gets the application's base directory.
    /// </summary>
    public static string ResolveAppBaseDirectory()
    {
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Finds a file path by searching known locations.
    /// </summary>
    public static string FindFilePath(string fileName, bool includePersonal = false,
        bool includeTemp = false, bool includeSearchInResponse = true)
    {
        // The empty string is the "not found yet" marker; each step below runs only while it still
        // holds, so the first location that has the file wins.
        string result = "";

        // 1. Next to this assembly
        if (result == "")
        {
            try
            {
                // Location is the folder of the assembly holding this class, which may differ from
                // the host executable's folder when the library is loaded from elsewhere.
                var assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
                if (File.Exists($"{assemblyFile.Directory}\\{fileName}"))
                    result = $"{assemblyFile.Directory}\\{fileName}";
            }
            catch { }
        }

        // 2. Next to the host executable
        if (result == "")
        {
            try
            {
                // If ProcessPath is null, FileInfo("") throws; the catch lets the search move on
                // to the next step.
                var exeFile = new FileInfo(Environment.ProcessPath?.ToString() ?? "");
                if (File.Exists($"{exeFile.Directory}\\{fileName}"))
                    result = $"{exeFile.Directory}\\{fileName}";
            }
            catch { }
        }

        // 3. Current working directory (fallback for non-standard layouts)
        if (result == "")
        {
            try
            {
                // A relative fileName resolves against the current working directory; GetFullPath
                // turns the hit into an absolute path.
                if (File.Exists(fileName))
                    result = Path.GetFullPath(fileName);
            }
            catch { }
        }

        // 4. Personal documents folder
        if (result == "" & includePersonal)
        {
            var personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (File.Exists($"{personalFolder}\\{fileName}"))
                result = $"{personalFolder}\\{fileName}";
        }

        // 5. Temp folder
        if (result == "" & includeTemp && File.Exists(Environment.GetEnvironmentVariable("TEMP") + "\\" + fileName))
            result = Environment.GetEnvironmentVariable("TEMP") + "\\" + fileName;

        // 6. Search in response (return fileName as-is for relative resolution)
        if (result == "" & includeSearchInResponse)
            result = fileName;

        return result;
    }


    /// <summary>
    /// Backs up a file by copying it with a .bak extension.
    /// </summary>
    public static void backupFile(string filePath)
    {
        // Null, empty or missing paths return silently without a notification.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;
        try
        {
            // Create backup next to the original file
            var directory = Path.GetDirectoryName(filePath) ?? "";
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            // Example: "C:\data\cfg.json" gives "C:\data\cfg.bak.json"; a name without extension
            // such as "cfg" gives "cfg.bak".
            var backupPath = Path.Combine(directory, $"{fileName}.bak{extension}");

            // Overwrite is true, so only the most recent backup is kept.
            File.Copy(filePath, backupPath, true);
        }
        catch (Exception ex)
        {
            NotificationService.Notifications
                .Raise($"Failed to backup file {filePath}: {ex.Message}",
                    NotificationService.AlertLevel.GeneralError, "BELBELIO Alert");
        }
    }


    // Resource and Image Handling

    public static Uri packURI(string imagepath)
    {
        // Callers such as getResourceImage pass the result straight to BitmapImage, which rejects
        // a null Uri.
        if (string.IsNullOrEmpty(imagepath))
            return null!;

        var uri = $"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name}" + ";component/" + imagepath;
        return new Uri(uri);
    }


    /// <summary>
    /// Gets an image from the assembly's embedded resources.
    /// </summary>
    public static BitmapImage? getResourceImage(string? path, string defaultpath = "")
    {
        if (string.IsNullOrEmpty(defaultpath))
            defaultpath = "Resources/Assets/Images/error_image.png";

        BitmapImage? img = null;

        try
        {
            // Checking the resource key first avoids a load failure for missing images; any other
            // path, including null, falls back to defaultpath.
            if (ResourceExists(path ?? ""))
            {
                img = new BitmapImage(packURI(path!));
            }
            else
            {
                img = new BitmapImage(packURI(defaultpath));
            }
        }
        catch (Exception ex)
        {
            // On failure img stays null, so callers get null rather than the fallback image.
            NotificationService.Notifications
                .Raise($"Failed to load resource image {path}: {ex.Message}",
                    NotificationService.AlertLevel.GeneralError, "BELBELIO Alert");
        }

        return img;
    }

    /// <summary>
    /// Gets text content from an embedded resource.
    /// </summary>
    public static string getResourceText(string path, string NameSpace = "")
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Manifest names use dots for folders, so "Data/x.txt" with NameSpace "App" becomes
            // "App.Data.x.txt"; with the default empty NameSpace the name starts with a dot.
            var resourceName = $"{NameSpace}.{path.Replace("/", ".")}";
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notifications
                .Raise($"Failed to load resource text from {path}: {ex.Message}",
                    NotificationService.AlertLevel.GeneralError, "BELBELIO Alert");
        }

        // Reached both when the resource is missing (stream is null) and after a reported error.
        return "";
    }

    /// <summary>
    /// Holds lower-cased resource keys; built on the first ResourceExists call and never rebuilt
    /// afterwards.
    /// </summary>
    static HashSet<string>? _cachedResourcePaths;

    /// <summary>
    /// Checks if a resource exists in the assembly.
    /// </summary>
    public static bool ResourceExists(string resourcePath)
        => ResourceExists(Assembly.GetExecutingAssembly(), resourcePath);


    /// <summary>
    /// Checks if a resource exists in the specified assembly.
    /// </summary>
    public static bool ResourceExists(Assembly assembly, string resourcePath)
    {
        // build a static cache once
        if (_cachedResourcePaths == null)
        {
            // The set is built from the assembly passed on the first call only; later calls with
            // another assembly still query this same set. ToHashSet drains the iterator, so its
            // finally block releases the ResourceManager right away.
            _cachedResourcePaths = 
                GetResourcePaths(assembly)
                    .Cast<string>()
                    .Select(p => p.ToLowerInvariant())
                    .ToHashSet();
        }
        // Lower-casing both sides makes the lookup case-insensitive, so "Images/A.png" matches a
        // stored "images/a.png".
        return _cachedResourcePaths.Contains(resourcePath.ToLowerInvariant());
    }


    /// <summary>
    /// Lists all resource paths in the assembly as a string.
    /// </summary>
    public static string listResourcePaths()
    {
        string resourceList = "";
        foreach (var res in GetResourcePaths(Assembly.GetExecutingAssembly()))
        {
            resourceList += res + Environment.NewLine;
        }
        return resourceList;
    }
    /// <summary>
    /// Lazy iterator: nothing is read until enumeration starts, and the finally block runs when
    /// enumeration finishes or the enumerator is disposed.
    /// </summary>
    public static IEnumerable<object> GetResourcePaths(Assembly assembly)
    {
        // 1. Get the ambient culture
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // 2. The resource name is the assembly name with ".g" appended
        var resourceName = assembly.GetName().Name + ".g";
        // 3. Create a ResourceManager for that resource
        var resourceManager = new ResourceManager(resourceName, assembly);
        try
        {
            // Force loading the resource set (createIfNotExists = true, tryParents = true)
            ResourceSet? resourceSet = resourceManager.GetResourceSet(culture, true, true);
            if (resourceSet is not null)
            {
                // This enumerator returns DictionaryEntry objects, 
                // where Key = the resource’s name
                foreach (DictionaryEntry entry in resourceSet)
                {
                    yield return entry.Key;
                }
            }
        }
        finally
        {
            // Release the resources; otherwise resources might be locked
            resourceManager.ReleaseAllResources();
        }
    }


    /// <summary>
    /// Gets all manifest resource names as a string.
    /// </summary>
    public static string GetManifestResourceNames()
    {
        string resourceList = "";
        foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
        {
            resourceList += res + Environment.NewLine;
        }
        return resourceList;
    }

    // Application Information Methods
    public static string ProjectName { get; set; } = null!;

    public static string Get_Title(bool includeVersion = false)
    {
        // If MainWindow is null or its Title is null, use fallback logic
        var projectTitle = MainWindow?.Title;

        // The ?? chain below skips only null, so an empty ProjectName is used as is and ends the
        // fallback.
        if (string.IsNullOrWhiteSpace(projectTitle))
        {
            // Fallback to project name, entry assembly name or executing assembly name
            projectTitle = ProjectName
                ?? Assembly.GetEntryAssembly()?.GetName().Name
                ?? Assembly.GetExecutingAssembly().GetName().Name
                ?? string.Empty;
        }

        // Replace underscores with spaces
        projectTitle = projectTitle.Replace("_", " ");

        if (!includeVersion)
            return projectTitle;

        return projectTitle + " " + Version_Number(true);
    }

    public static string Version_Information()
    {
        // Produces two lines, the machine and user followed by the "Local Build: ..." text.
        return $"Env: {Environment.MachineName} ({WindowsPrincipal.Identity.Name}){Environment.NewLine}" +
            $"{Version_Number()}{Environment.NewLine}";
    }

    public static string Version_Number(bool numberOnly = false)
    {
        // Get the assembly version
        var title = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        // Taken only when the assembly name has no version.
        if (title == null)
            title = "ND-0.0.0.0";
        if (numberOnly)
            return title;
        else
            return "Local Build: " + title;
    }

    // Process and System Operations
    private static string get_rootexePath()
    {
        // If ProcessPath is null, the Documents folder path is treated as a file name, so its
        // parent folder is returned.
        var exePath = Environment.ProcessPath ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        FileInfo fi = new FileInfo(exePath);
        return fi.DirectoryName!;
    }

    // Registry Operations
    public static bool KeyExists(RegistryHive hive, string keyPath)
    {
        try
        {
            // RegistryView.Default follows the process bitness, so a 32-bit process sees the
            // redirected 32-bit view of the key.
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                using (var subKey = baseKey.OpenSubKey(keyPath))
                {
                    return subKey != null;
                }
            }
        }
        catch
        {
            // Any failure, such as denied access, reads as "key does not exist".
            return false;
        }
    }

    // Advanced Registry Operations
    private const uint HKEY_LOCAL_MACHINE = 0x80000002;

    [DllImport("kernel32.dll")]
    private static extern uint GetLastError();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegOpenKeyEx(
        IntPtr hKey,
        string lpSubKey,
        uint ulOptions,
        uint samDesired,
        out IntPtr phkResult);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(IntPtr hKey);

    // Advanced Process Operations
    public static Process RunProcessEx(string FilePath, string Username = "", string Password = null, bool Impersonate = false, string Arguments = null, int Delay = 0)
    {
        Process process = null;
        bool success = false;

        var startInfo = new ProcessStartInfo
        {
            FileName = FilePath,
            Arguments = Arguments ?? "",
            UseShellExecute = false,
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Normal
        };

        // Credentials are applied only when both the flag and a user name are given;
        // UseShellExecute must stay false for ProcessStartInfo to accept them.
        if (Impersonate && !string.IsNullOrEmpty(Username))
        {
            startInfo.UserName = Username;
            startInfo.Password = ConvertToSecureString(Password);
            startInfo.UseShellExecute = false;
        }

        try
        {
            var started = new Process { StartInfo = startInfo };
            started.Start();

            if (Delay > 0)
            {
                // Blocks the calling thread for Delay milliseconds; called from the UI thread,
                // this freezes the window for that time.
                System.Threading.Thread.Sleep(Delay);
            }

            process = started;
            success = true;
        }
        catch (Exception ex)
        {
            NotificationService.Notifications
                .Raise(ex.Message, AlertLevel.AlertError, "BELBELIO Alert", null!, false, true);
            success = false;
        }

        // This retry depends on Username and Password alone, not on Impersonate, so it also
        // follows any failed start made with credentials available.
        if (!success && !string.IsNullOrEmpty(Username) && Password != null)
        {
            try
            {
                NotificationService.Notifications
                    .Raise("Impersonation failed. Prompting credentials.",
                        AlertLevel.General, "BELBELIO Alert", null!, false, true);
                startInfo.UserName = "";
                startInfo.Password = null;
                startInfo.UseShellExecute = true;
                // The retry's Process is not kept; the method still returns null whenever the
                // first start failed.
                new Process { StartInfo = startInfo }.Start();
            }
            catch (Exception ex)
            {
                NotificationService.Notifications
                    .Raise(ex.Message, AlertLevel.AlertError, "BELBELIO Alert", null!, false, true);
            }
        }

        return process;
    }

    private static SecureString ConvertToSecureString(string password)
    {
        // The empty case returns a writable SecureString, while the filled one is made read-only.
        if (string.IsNullOrEmpty(password))
            return new SecureString();

        SecureString secureString = new SecureString();
        foreach (char c in password)
            secureString.AppendChar(c);
        secureString.MakeReadOnly();
        return secureString;
    }

    // UI Operations
    public static void ClearForm(DependencyObject obj)
    {
        // Depth-first walk of the visual tree; each child is reset and then its own children are
        // visited, so controls inside templates are reached too.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            DependencyObject myChild = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);

            switch (myChild)
            {
                case TextBox textBox:
                    textBox.Clear();
                    break;
                case PasswordBox passwordBox:
                    passwordBox.Clear();
                    break;
                case RichTextBox richTextBox:
                    richTextBox.Document.Blocks.Clear();
                    break;
                case ComboBox comboBox:
                    // Index 0 selects the first item rather than clearing the selection; on an
                    // empty list WPF treats the out-of-range index as no selection.
                    comboBox.SelectedIndex = 0;
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = false;
                    break;
                case ListBox listBox:
                    listBox.SelectedIndex = 0;
                    break;
            }

            ClearForm(myChild);
        }
    }

    // User Session Methods
    public static bool _isUserLoggedIn()
    {
        var strTEMPFld = Path.GetTempPath();
        var isLoggedIn = true;

        try
        {
            // When this registry key exists the method reports a logged-in user without checking
            // for processes.
            if (KeyExists(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlset\\Control\\MiniNT"))
                return true;
            // Otherwise only a missing explorer process means "not logged in"; if the check
            // throws, the default of true is returned.
            if (Process.GetProcessesByName("explorer").Length == 0)
                isLoggedIn = false;
        }
        catch (Exception)
        {
        }

        return isLoggedIn;
    }

    /// <summary>
    /// Lists the security groups for the current Windows user.
    /// </summary>
    public static string listGroups()
    {
        var _groups = "";
        using var wi = WindowsIdentity.GetCurrent();

        if (wi.Groups != null)
        {
            foreach (var group in wi.Groups)
            {
                try
                {
                    // Translation to an account name can fail, for example for unmapped SIDs; the
                    // catch then records the raw SID text.
                    var account = group.Translate(typeof(NTAccount));
                    _groups += account.ToString() + Environment.NewLine;
                }
                catch (Exception)
                {
                    _groups += group?.ToString() + Environment.NewLine;
                }
            }
        }

        return _groups;
    }


}
