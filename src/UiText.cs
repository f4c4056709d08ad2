/*
 * Italian user-facing text for status values, hints, buttons, dialogs and diagnostic log lines,
 * kept as compile-time constants in one place.
 */
namespace Lorritec.RichPresence.App;

internal static class UiText
{
    /// <summary>
    /// Status values for the Bungie account row.
    /// </summary>
    public const string BungieNotConnected = "NON COLLEGATO";
    public const string BungieRecoveringAccount = "RECUPERO ACCOUNT...";
    public const string BungieSessionExpired = "SESSIONE SCADUTA";
    public const string BungieError = "ERRORE";

    /// <summary>
    /// Status texts for the clan row; no text is defined here for the allowed state.
    /// </summary>
    public const string ClanChecking = "VERIFICA CLAN...";
    public const string ClanDenied = "APP UTILIZZABILE SOLO DA MEMBRI DEL CLAN";
    public const string ClanUnavailable = "VERIFICA CLAN NON DISPONIBILE";

    /// <summary>
    /// Every Discord status except DiscordOnline is the same "OFFLINE" text, so waiting, a missing
    /// Bungie link and a pending clan check look identical. Changing one of these constants changes
    /// only the state it names.
    /// </summary>
    public const string DiscordOffline = "OFFLINE";
    public const string DiscordOnline = "ONLINE";
    public const string DiscordWaiting = "OFFLINE";
    public const string DiscordBungieRequired = "OFFLINE";
    public const string DiscordClanCheck = "OFFLINE";

    public const string DestinyRunning = "IN ESECUZIONE...";
    public const string DestinyClosed = "CHIUSO";

    public const string ActivitySync = "DESTINY 2 AVVIATO...";
    public const string ActivityUpdating = "AGGIORNAMENTO...";
    public const string ActivityReadError = "ERRORE LETTURA PROFILO";

    /// <summary>
    /// Hint sentences that explain why the badge is not shown. HintClanChecking is an all-caps
    /// status phrase, unlike the others.
    /// </summary>
    public const string HintBungieRequired =
        "Il badge non viene mostrato, account Bungie non collegato.";

    public const string HintDestinyClosed =
        "Il badge non viene mostrato, Destiny 2 non in esecuzione.";

    public const string HintDiscordClosed =
        "Il badge non viene mostrato, Discord non è aperto o non è pronto.";

    public const string HintClanDenied =
        "L'account Bungie collegato non risulta membro del clan.";

    public const string HintClanUnavailable =
        "Impossibile verificare l'appartenenza al clan.";

    public const string HintClanChecking =
        "VERIFICA APPARTENENZA CLAN...";

    /// <summary>
    /// Log texts that mark the start and end of startup and of the manifest prewarm.
    /// </summary>
    public const string LogStartupBegin =
        "Startup: inizializzazione autonoma avviata.";

    public const string LogStartupDone =
        "Startup: inizializzazione autonoma completata.";

    public const string LogManifestPrewarmBegin =
        "Manifest: prewarm avviato.";

    public const string LogManifestPrewarmDone =
        "Manifest: prewarm completato.";

    public const string AppTitle = "LUMEN Destiny 2 Rich Presence";
    /// <summary>
    /// AppVersion is only a label word, not a version number.
    /// </summary>
    public const string AppVersion = "Versione";
    /// <summary>
    /// A single dash used as the placeholder for empty values.
    /// </summary>
    public const string Empty = "-";

    public const string LabelBungie = "ACCOUNT BUNGIE";
    public const string LabelClan = "CLAN";
    public const string LabelDiscord = "DISCORD";
    public const string LabelDestiny = "DESTINY 2";
    public const string LabelActivity = "ATTIVITÀ";

    public const string ButtonLink = "COLLEGA ACCOUNT BUNGIE";
    public const string ButtonUnlink = "SCOLLEGA ACCOUNT";
    public const string ButtonOk = "OK";
    public const string AutoStart = "Avvia con Windows";

    public const string DialogSignInTitle = "Account Bungie";
    public const string DialogUpdatedTitle = "Aggiornamento";
    public const string DialogUpdated = "L'app è stata aggiornata e riavviata.";
}
