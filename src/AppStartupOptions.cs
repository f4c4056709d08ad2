namespace Lorritec.RichPresence.App;

/// <summary>
/// Parses the command-line flags the app is launched with ("--minimized" and
/// "--updated", matched case-insensitively). Defaults are "normal GUI launch",
/// matching running the app with no arguments.
/// </summary>
public sealed record AppStartupOptions(bool StartMinimized, bool WasUpdated)
{
    /// <summary>
    /// Each flag must match a whole argument exactly; its position, repeats and unrecognized
    /// arguments don't matter, and empty args yield both false.
    /// </summary>
    public static AppStartupOptions FromArgs(string[] args) =>
        new(
            StartMinimized: args.Any(arg => string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase)),
            WasUpdated: args.Any(arg => string.Equals(arg, "--updated", StringComparison.OrdinalIgnoreCase)));
}
