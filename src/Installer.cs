using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// The steps the launcher runs elevated: the first install, the move from the legacy names, and the
/// uninstall. Each returns the exit code of the step.
/// </summary>
public static class Installer
{
    const string Product = "priviTra";
    const string LegacyProduct = "evnoTra";
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Product);

    /// <summary>Where the Installed apps entry says the launcher is, or null without an entry.</summary>
    public static string? InstalledLocation() => InstallLocationOf(Product);

    public static string? LegacyInstalledLocation() => InstallLocationOf(LegacyProduct);

    static string? InstallLocationOf(string product)
    {
        using var key = Registry.LocalMachine.OpenSubKey(UninstallKey + product);
        return key?.GetValue("InstallLocation") as string;
    }

    /// <summary>This exe again, elevated, waited for. False when the prompt was declined or the step failed.</summary>
    public static bool RunElevated(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process == null)
                return false;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>--install "folder": the launcher, its shortcuts and the Installed apps entry.</summary>
    public static int Install(string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, ManifestBuilder.LauncherFileName);
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), exe, StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, exe, overwrite: true);
        foreach (var shortcut in Shortcuts(Product))
            CreateShortcut(shortcut, exe, folder);
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKey + Product);
        key.SetValue("DisplayName", Product);
        key.SetValue("DisplayVersion", LauncherUpdateService.CurrentVersion.ToString(3));
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", folder);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        return 0;
    }

    /// <summary>--migrate-install: the legacy shortcuts and entry give way to the new ones, in the same folder.</summary>
    public static int MigrateInstall()
    {
        var folder = LegacyInstalledLocation();
        if (folder == null)
            return 1;
        RemoveShortcutsAndEntry(LegacyProduct);
        return Install(folder);
    }

    /// <summary>--uninstall: removes the folder this launcher runs from, once the player agrees.</summary>
    public static int Uninstall()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            return RunElevated("--uninstall") ? 0 : 1;
        var self = Environment.ProcessPath!;
        var folder = Path.GetDirectoryName(self)!;
        var heading = Tr.Format("Uninstall {0}", Product);
        if (!Dialog.Ask(null, heading, Tr.Format("Uninstall {0} and delete {1}?", Product, folder), "UNINSTALL"))
            return 1;
        var running = GameClient.RunningIn(folder);
        foreach (var process in running)
            process.Dispose();
        if (running.Length > 0)
        {
            Dialog.Inform(null, heading, Tr.Format("Close {0} to uninstall.", GameClient.ExeName));
            return 1;
        }
        if (!File.Exists(Path.Combine(folder, GameClient.ExeName)) &&
            !File.Exists(Path.Combine(folder, ManifestBuilder.LauncherFileName)))
        {
            Dialog.Inform(null, heading, Tr.Format("{0} does not look like a {1} install: nothing was removed.", folder, Product));
            return 1;
        }
        RemoveShortcutsAndEntry(Product);
        // The running launcher is part of the folder, so the folder goes once this process has exited.
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{folder.Replace("'", "''")}' -Recurse -Force\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        })?.Dispose();
        return 0;
    }

    static string[] Shortcuts(string product) =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), product + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), product + ".lnk"),
    ];

    static void CreateShortcut(string path, string target, string folder)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = folder;
        shortcut.IconLocation = target;
        shortcut.Save();
    }

    static void RemoveShortcutsAndEntry(string product)
    {
        foreach (var shortcut in Shortcuts(product))
            File.Delete(shortcut);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + product, false);
    }
}
