/*
 * Creates and removes the application's desktop and start-menu shortcuts. The scope picks the
 * shared folders of all users or the current user's own, and the .lnk files are written through
 * the Windows Script Host shell object.
 */
using System.IO;

namespace HexaguardPro.Setup;

public static class ShortcutService
{
    public static void CreateDesktopShortcut(
        InstallationScope scope, string name, string targetPath, string workingDirectory, string iconPath)
    {
        WriteShortcut(GetShortcutPath(DesktopFolder(scope), name), targetPath, workingDirectory, iconPath);
    }

    public static void CreateStartMenuShortcut(
        InstallationScope scope, string name, string targetPath, string workingDirectory, string iconPath)
    {
        WriteShortcut(GetShortcutPath(StartMenuFolder(scope), name), targetPath, workingDirectory, iconPath);
    }

    public static void RemoveDesktopShortcut(InstallationScope scope, string name)
    {
        // File.Delete ignores a missing file, which uninstall relies on: it removes both shortcuts
        // whatever was chosen at install.
        File.Delete(GetShortcutPath(DesktopFolder(scope), name));
    }

    public static void RemoveStartMenuShortcut(InstallationScope scope, string name)
    {
        File.Delete(GetShortcutPath(StartMenuFolder(scope), name));
    }

    private static Environment.SpecialFolder DesktopFolder(InstallationScope scope)
    {
        return scope == InstallationScope.AllUsers
            ? Environment.SpecialFolder.CommonDesktopDirectory
            : Environment.SpecialFolder.DesktopDirectory;
    }

    private static Environment.SpecialFolder StartMenuFolder(InstallationScope scope)
    {
        return scope == InstallationScope.AllUsers
            ? Environment.SpecialFolder.CommonPrograms
            : Environment.SpecialFolder.Programs;
    }

    private static string GetShortcutPath(Environment.SpecialFolder folder, string name)
    {
        return Path.Combine(Environment.GetFolderPath(folder), name + ".lnk");
    }

    private static void WriteShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath)
    {
        // The shell object is reached late-bound, so no COM interop assembly or package is needed.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
                        throw new InvalidOperationException("Verknüpfungen können ohne Windows Script Host nicht erstellt werden.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        var shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = iconPath;
        shortcut.Save();
    }
}
