/*
 * Installs and removes the application on a worker thread and reports progress through a callback.
 * Install normalises the target folder, checks rights and payload, refuses while the app runs, and
 * copies files from a Payload folder beside the setup or else from an embedded resource. It then
 * writes an icon, copies the setup in as uninstaller, creates shortcuts and writes the uninstall
 * registry key last. Uninstall finds the installation from that key, current user first and then
 * machine-wide, or from the setup's own folder, and removes shortcuts, the key and the files in
 * that order.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Win32;

namespace HexaguardPro.Setup;

public sealed record InstallOptions(
    string InstallDirectory,
    InstallationScope Scope,
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut);

public sealed record InstallResult(string InstallDirectory, string ExecutablePath);
public sealed record InstalledRecord(string InstallDirectory, InstallationScope Scope);
/// <summary>
/// Percent runs from 0 to 100 as used here; Message is shown text.
/// </summary>
public sealed record InstallerProgress(int Percent, string Message);

public sealed class InstallerService
{
    private const string AppName = "Hexaguard Pro";
    private const string AppProcessName = "HexaguardPro";
    private const string Publisher = "ZalbeDex IT";
    private const string Version = "1.1.5";
    private const string SupportUrl = "https://zalbedex.example";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HexaguardPro";
    /// <summary>
    /// Lists the files that install wrote, relative to the install folder; uninstall removes only
    /// these, so other files in a chosen existing folder stay.
    /// </summary>
    private const string InstalledFilesList = "installed-files.txt";
    /// <summary>
    /// Win32 MoveFileEx flag that defers the operation until the next restart.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    /// <summary>
    /// Called with a null new name and the delay flag, this marks a file or empty folder for
    /// deletion at the next restart.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    /// <summary>
    /// All-users installs go under Program Files and per-user installs under LocalAppData\Programs,
    /// both in a publisher and app folder.
    /// </summary>
    public static string GetDefaultInstallDirectory(InstallationScope scope)
    {
        if (scope == InstallationScope.AllUsers)
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programFiles, Publisher, AppName);
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Programs", Publisher, AppName);
    }

    public static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public Task<InstallResult> InstallAsync(InstallOptions options, Action<InstallerProgress> progress)
    {
        // Runs off the UI thread, so the progress callback is invoked on a pool thread and any
        // exception surfaces through the returned task.
        return Task.Run(() =>
        {
            var installDirectory = NormalizeInstallDirectory(options.InstallDirectory);
            var targetExecutable = Path.Combine(installDirectory, "HexaguardPro.exe");

            progress(new InstallerProgress(8, "Installationsordner wird geprüft."));
            // Checks run before anything is written, so a refused install leaves no files behind.
            ValidateInstallOptions(options);

            // Copying over the running program's files would fail, so this stops the install
            // first.
            EnsureApplicationIsClosed();

            progress(new InstallerProgress(18, "Programmdateien werden vorbereitet."));
            Directory.CreateDirectory(installDirectory);

            var payloadDirectory = GetPayloadDirectory();
            // A Payload folder beside the setup wins over the embedded resource, which only holds
            // the single executable.
            IEnumerable<string> installedFiles = ["HexaguardPro.exe"];
            if (HasAdjacentPayload(payloadDirectory))
            {
                installedFiles = CopyPayload(payloadDirectory, installDirectory, progress);
            }
            else
            {
                CopyEmbeddedPayload(targetExecutable, progress);
            }

            progress(new InstallerProgress(72, "Desktop-Icon wird aus desktop.png erzeugt."));
            var desktopPng = Path.Combine(installDirectory, "desktop.png");
            var desktopIcon = Path.Combine(installDirectory, "desktop.ico");
            // The PNG is written into the install folder first because the icon writer reads it
            // back from disk; shortcuts and the uninstall entry then point at the resulting ICO.
            WriteDesktopImage(desktopPng);
            IconWriter.WritePngAsIcon(desktopPng, desktopIcon);

            progress(new InstallerProgress(78, "Uninstaller wird vorbereitet."));
            // Must run before the registry step, which only writes an uninstall command for the
            // setup copy if that file exists.
            CopySetupExecutable(installDirectory);
            File.WriteAllLines(
                Path.Combine(installDirectory, InstalledFilesList),
                installedFiles.Concat(["desktop.png", "desktop.ico", "HexaguardPro.Setup.exe", InstalledFilesList]));

            if (options.CreateDesktopShortcut)
            {
                progress(new InstallerProgress(84, "Desktop-Verknüpfung wird erstellt."));
                ShortcutService.CreateDesktopShortcut(options.Scope, AppName, targetExecutable, installDirectory, desktopIcon);
            }

            if (options.CreateStartMenuShortcut)
            {
                progress(new InstallerProgress(90, "Startmenü-Eintrag wird erstellt."));
                ShortcutService.CreateStartMenuShortcut(options.Scope, AppName, targetExecutable, installDirectory, desktopIcon);
            }

            progress(new InstallerProgress(95, "Windows-Uninstall-Eintrag wird geschrieben."));
            // Written last so EstimatedSize counts every file copied above.
            RegisterUninstallEntry(options.Scope, installDirectory, targetExecutable);

            progress(new InstallerProgress(100, "Hexaguard Pro " + Version + " wurde erfolgreich installiert."));
            return new InstallResult(installDirectory, targetExecutable);
        });
    }

    public Task UninstallAsync(Action<InstallerProgress> progress)
    {
        return Task.Run(() =>
        {
            progress(new InstallerProgress(10, "Installation wird gesucht."));
            // Without a registry record, a setup run from inside an install folder still finds it
            // and assumes per-user scope.
            var record = GetInstalledRecord() ?? GetRecordFromCurrentLocation();
            if (record is null)
            {
                throw new InvalidOperationException("Es wurde keine Hexaguard Pro Installation gefunden.");
            }

            EnsureApplicationIsClosed();

            progress(new InstallerProgress(25, "Verknüpfungen werden entfernt."));
            ShortcutService.RemoveDesktopShortcut(record.Scope, AppName);
            ShortcutService.RemoveStartMenuShortcut(record.Scope, AppName);

            progress(new InstallerProgress(45, "Windows-Uninstall-Eintrag wird entfernt."));
            RemoveUninstallEntry(record.Scope);

            progress(new InstallerProgress(65, "Programmdateien werden entfernt."));
            RemoveInstallDirectory(record.InstallDirectory);

            progress(new InstallerProgress(100, "Hexaguard Pro wurde entfernt."));
        });
    }

    public InstalledRecord? GetInstalledRecord()
    {
        // When both scopes have a record, the per-user one wins.
        return ReadInstalledRecord(InstallationScope.CurrentUser) ??
               ReadInstalledRecord(InstallationScope.AllUsers);
    }

    private static string NormalizeInstallDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Bitte einen Installationsordner angeben.");
        }

        // Expands variables such as %LOCALAPPDATA% and resolves relative input against the current
        // directory.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
    }

    private static string GetPayloadDirectory()
    {
        return Path.Combine(AppContext.BaseDirectory, "Payload");
    }

    private static void ValidateInstallOptions(InstallOptions options)
    {
        // All-users installs write to Program Files and HKLM, which needs elevation.
        if (options.Scope == InstallationScope.AllUsers && !IsRunningAsAdministrator())
        {
            throw new InvalidOperationException(
                "Für eine Installation für alle Benutzer muss das Setup mit Administratorrechten gestartet werden.");
        }

        // Either payload source is enough; having neither stops the install.
        if (!HasAdjacentPayload(GetPayloadDirectory()) && !HasEmbeddedPayload())
        {
            throw new InvalidOperationException(
                "Der Installations-Payload fehlt. Bitte das Setup über Build-HexaguardProInstaller.ps1 erzeugen.");
        }
    }

    private static bool HasAdjacentPayload(string payloadDirectory)
    {
        return Directory.Exists(payloadDirectory) &&
               File.Exists(Path.Combine(payloadDirectory, "HexaguardPro.exe"));
    }

    private static bool HasEmbeddedPayload()
    {
        // Opens the resource only to test that it exists, then disposes the stream at once.
        var payloadResource = Application.GetResourceStream(new Uri("Payload/HexaguardPro.exe", UriKind.Relative));
        payloadResource?.Stream.Dispose();
        return payloadResource is not null;
    }

    private static void EnsureApplicationIsClosed()
    {
        // Matches by process name only, so any running process with that name blocks the
        // operation.
        if (Process.GetProcessesByName(AppProcessName).Length > 0)
        {
            throw new InvalidOperationException(
                "Hexaguard Pro läuft noch. Bitte die Anwendung schließen und den Vorgang erneut starten.");
        }
    }

    private static List<string> CopyPayload(string sourceDirectory, string targetDirectory, Action<InstallerProgress> progress)
    {
        // Recursive listing; paths relative to the source keep the subfolder layout under the
        // target.
        var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
        if (files.Length == 0)
        {
            throw new InvalidOperationException("Der Installations-Payload enthält keine Dateien.");
        }

        // The copied paths, relative to the target, go into the list that uninstall removes.
        var copiedFiles = new List<string>();
        for (var index = 0; index < files.Length; index++)
        {
            var sourcePath = files[index];
            var relativePath = Path.GetRelativePath(sourceDirectory, sourcePath);
            var targetPath = Path.Combine(targetDirectory, relativePath);
            var targetParent = Path.GetDirectoryName(targetPath);
            // Guards against GetDirectoryName returning null or empty for a root path.
            if (!string.IsNullOrWhiteSpace(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            // Overwrite is on, so reinstalling replaces existing files.
            File.Copy(sourcePath, targetPath, true);
            copiedFiles.Add(relativePath);
            // Maps file progress onto 22 to 67 percent; with 4 files the first gives 22 +
            // Round(11.25) = 33 and the last 22 + 45 = 67.
            var percent = 22 + (int)Math.Round((index + 1) / (double)files.Length * 45);
            progress(new InstallerProgress(percent, "Installiere " + relativePath));
        }

        return copiedFiles;
    }

    private static void CopyEmbeddedPayload(string targetExecutable, Action<InstallerProgress> progress)
    {
        var payloadResource = Application.GetResourceStream(new Uri("Payload/HexaguardPro.exe", UriKind.Relative));
        if (payloadResource is null)
        {
            throw new InvalidOperationException("Der eingebettete Hexaguard-Pro-Payload konnte nicht geladen werden.");
        }

        progress(new InstallerProgress(42, "HexaguardPro.exe wird aus dem Setup entpackt."));
        // The file is created at the executable path directly, since this source holds only the
        // executable.
        using var payloadStream = payloadResource.Stream;
        using var targetStream = File.Create(targetExecutable);
        payloadStream.CopyTo(targetStream);
        progress(new InstallerProgress(67, "Programmdateien wurden installiert."));
    }

    private static void WriteDesktopImage(string targetPath)
    {
        var resource = Application.GetResourceStream(new Uri("Assets/desktop.png", UriKind.Relative));
        if (resource is null)
        {
            throw new InvalidOperationException("Das Desktop-Icon Asset desktop.png konnte nicht geladen werden.");
        }

        using var resourceStream = resource.Stream;
        using var targetStream = File.Create(targetPath);
        resourceStream.CopyTo(targetStream);
    }

    private static void CopySetupExecutable(string installDirectory)
    {
        // Without a readable path to its own executable, no uninstaller is copied, and the
        // uninstall entry falls back to the program executable.
        var setupPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(setupPath) || !File.Exists(setupPath))
        {
            return;
        }

        var targetSetupPath = Path.Combine(installDirectory, "HexaguardPro.Setup.exe");
        // When the setup already runs from the install folder, copying it onto itself is skipped.
        if (!setupPath.Equals(targetSetupPath, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(setupPath, targetSetupPath, true);
        }
    }

    private static void RegisterUninstallEntry(InstallationScope scope, string installDirectory, string targetExecutable)
    {
        using var root = OpenRegistryRoot(scope, true);
        // Opens the key if it exists or creates it, so a reinstall overwrites the earlier values.
        using var key = root.CreateSubKey(UninstallKeyPath, true);
        if (key is null)
        {
            throw new InvalidOperationException("Der Windows-Uninstall-Eintrag konnte nicht geschrieben werden.");
        }

        var setupExecutable = Path.Combine(installDirectory, "HexaguardPro.Setup.exe");
        // With the setup copy present, uninstall runs it with --uninstall; the quiet variant below
        // adds --quiet.
        var uninstallString = File.Exists(setupExecutable)
            ? "\"" + setupExecutable + "\" --uninstall"
            : "\"" + targetExecutable + "\"";

        key.SetValue("DisplayName", AppName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", Version, RegistryValueKind.String);
        key.SetValue("Publisher", Publisher, RegistryValueKind.String);
        key.SetValue("URLInfoAbout", SupportUrl, RegistryValueKind.String);
        key.SetValue("InstallLocation", installDirectory, RegistryValueKind.String);
        key.SetValue("DisplayIcon", Path.Combine(installDirectory, "desktop.ico"), RegistryValueKind.String);
        key.SetValue("UninstallString", uninstallString, RegistryValueKind.String);
        key.SetValue("QuietUninstallString", uninstallString + " --quiet", RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
        // Sizes in KB, as computed from the files now in the install folder.
        key.SetValue("EstimatedSize", EstimateDirectorySizeInKb(installDirectory), RegistryValueKind.DWord);
    }

    private static InstalledRecord? ReadInstalledRecord(InstallationScope scope)
    {
        // Any registry failure counts as no installation in this scope.
        try
        {
            using var root = OpenRegistryRoot(scope, false);
            using var key = root.OpenSubKey(UninstallKeyPath, false);
            var installLocation = key?.GetValue("InstallLocation") as string;
            // An empty or missing InstallLocation also counts as not installed.
            return string.IsNullOrWhiteSpace(installLocation)
                ? null
                : new InstalledRecord(installLocation, scope);
        }
        catch
        {
            return null;
        }
    }

    private static InstalledRecord? GetRecordFromCurrentLocation()
    {
        // BaseDirectory ends with a separator; trimming it gives a folder path without one.
        var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!File.Exists(Path.Combine(root, "HexaguardPro.exe")))
        {
            return null;
        }

        return new InstalledRecord(root, InstallationScope.CurrentUser);
    }

    private static void RemoveUninstallEntry(InstallationScope scope)
    {
        using var root = OpenRegistryRoot(scope, true);
        // A missing key is not an error here, so uninstalling twice does not fail on this step.
        root.DeleteSubKeyTree(UninstallKeyPath, false);
    }

    private static RegistryKey OpenRegistryRoot(InstallationScope scope, bool writable)
    {
        // The scope selects the hive: HKLM for all users, HKCU otherwise; the 64-bit view is
        // always used.
        var hive = scope == InstallationScope.AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
    }

    private static int EstimateDirectorySizeInKb(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        // Sums file lengths recursively; an empty folder gives 0 bytes and then 1 KB.
        var bytes = Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
            .Sum(static file => new FileInfo(file).Length);
        // Rounds up to whole KB, so 1500 bytes gives Ceiling(1.46) = 2.
        return Math.Max(1, (int)Math.Ceiling(bytes / 1024.0));
    }

    private static void RemoveInstallDirectory(string installDirectory)
    {
        if (!Directory.Exists(installDirectory))
        {
            return;
        }

        // The running uninstaller can sit inside the install folder and cannot delete its own
        // file.
        var currentExecutable = Environment.ProcessPath;
        // Only the files that install listed are removed; without the list no file is removed.
        var installedFilesList = Path.Combine(installDirectory, InstalledFilesList);
        var installedFiles = File.Exists(installedFilesList)
            ? File.ReadAllLines(installedFilesList).Select(file => Path.Combine(installDirectory, file)).Where(File.Exists)
            : [];
        foreach (var file in installedFiles)
        {
            if (!string.IsNullOrWhiteSpace(currentExecutable) &&
                file.Equals(currentExecutable, StringComparison.OrdinalIgnoreCase))
            {
                // Its own executable is marked for deletion at restart instead of being deleted
                // now.
                MoveFileEx(file, null, MoveFileDelayUntilReboot);
                continue;
            }

            // Clears read-only and other attributes that would make File.Delete fail.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        // A child path is longer than its parent, so sorting by length descending deletes the
        // deepest folders first; a folder that still holds other files stays.
        var subDirectories = Directory.GetDirectories(installDirectory, "*", SearchOption.AllDirectories)
            .OrderByDescending(static path => path.Length);

        foreach (var directory in subDirectories)
        {
            TryDeleteDirectory(directory);
        }

        // The install folder goes last, after all its files and subfolders.
        TryDeleteDirectory(installDirectory);
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            // Non-recursive delete, so a folder that still holds the running setup throws.
            Directory.Delete(directory, false);
        }
        catch
        {
            // A folder that cannot be removed now is scheduled for removal at restart; the result
            // is not checked.
            MoveFileEx(directory, null, MoveFileDelayUntilReboot);
        }
    }
}
