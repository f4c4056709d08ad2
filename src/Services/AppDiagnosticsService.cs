using System.Diagnostics;

namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// Appends timestamped lines to diagnostics.log, in the same folder as the token file. A logging
/// failure is swallowed, never thrown into the caller.
/// </summary>
internal static class AppDiagnosticsService
{
    private static readonly object Sync = new();

    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LUMEN_Destiny2_RichPresence",
        "diagnostics.log");

    public static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Written in Debug builds only.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteVerbose(string message) => Write(message);
}
