/*
 * Adds or removes a per-user Run registry value that starts the app with --minimized when the user
 * signs in to Windows. Enable and Disable both delete values stored under older names, so only the
 * current value name can remain. Enable logs failures, while Disable ignores them.
 */
using Microsoft.Win32;

namespace Lorritec.RichPresence.App.Services;

internal static class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Enable()
    {
        try
        {
            // ProcessPath can be null, so the Forms executable path is the fallback. Quoting keeps
            // a path containing spaces intact in the command.
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                executablePath = System.Windows.Forms.Application.ExecutablePath;
            }

            var command = $"\"{executablePath}\" --minimized";

            // OpenSubKey returns null when the Run key does not exist; the key is then created.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);

            if (key is null)
            {
                return;
            }

            // Old value names are removed before the current one is written, so the current name
            // is the only entry left.
            RemoveLegacyStartupValues(key);
            key.SetValue("LUMEN Destiny 2 Rich Presence", command, RegistryValueKind.String);
            AppDiagnosticsService.WriteVerbose($"STARTUP | Auto-start abilitato: {command}");
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write($"STARTUP | Impossibile abilitare auto-start: {ex}");
        }
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null)
            {
                return;
            }

            key.DeleteValue("LUMEN Destiny 2 Rich Presence", throwOnMissingValue: false);
            RemoveLegacyStartupValues(key);
            AppDiagnosticsService.WriteVerbose("STARTUP | Auto-start rimosso.");
        }
        catch
        {
        }
    }

    private static void RemoveLegacyStartupValues(RegistryKey key)
    {
        var legacyValueNames = new[]
        {
            "Ŀ υ Μ Ξ Ν Destiny 2 Rich Presence",
            "ĿυΜΞΝ Destiny 2 Rich Presence",
            "Lorritec.RichPresence.App"
        };

        foreach (var legacyValueName in legacyValueNames)
        {
            // Each deletion is guarded separately, so one failure does not stop the rest.
            try
            {
                key.DeleteValue(legacyValueName, throwOnMissingValue: false);
            }
            catch
            {
            }
        }
    }
}
