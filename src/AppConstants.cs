/*
 * Reads the app's endpoints, Bungie credentials and Discord application id from appSettings. Each
 * property looks its key up again on every access, and a missing key comes back as an empty string
 * instead of null.
 */
using System.Configuration;

namespace Lorritec.RichPresence.App;

/// <summary>
/// Settings read from the appSettings of App.config.
/// </summary>
internal static class AppConstants
{
    public static string BackendBaseUrl => Setting("BackendBaseUrl");
    public static string BungieBaseUrl => Setting("BungieBaseUrl");
    public static string BungieClientId => Setting("BungieClientId");
    public static string BungieApiKey => Setting("BungieApiKey");
    public static string BungieRedirectUrl => Setting("BungieRedirectUrl");
    public static string DiscordApplicationId => Setting("DiscordApplicationId");

    private static string Setting(string key) => ConfigurationManager.AppSettings[key] ?? "";
}
