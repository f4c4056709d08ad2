/*
 * Keeps a Discord Rich Presence connection alive and publishes the game status through it. Callers
 * build a presence with SetDestinyRunningPresence or SetDestinyProfilePresence. SetPresence stores
 * it as the desired presence and sends it only when its key differs from the last key delivered.
 * Tick pumps the client, reconnects with a one-second cooldown and resends the stored presence
 * every five minutes. Any RPC failure disposes the client and resets the send bookkeeping, so the
 * next connection republishes the remembered presence. Connection and presence state is guarded by
 * _sync, which the client's event handlers also take.
 */
using DiscordRPC;
using DiscordRPC.Logging;
using System.Diagnostics;

namespace Lorritec.RichPresence.App.Services;

internal sealed class DiscordPresenceService : IDisposable
{
    /// <summary>
    /// Label and target of the clan button; both button builders leave it out if either value is
    /// blank.
    /// </summary>
    private const string ClanServerLabel = "ĿυΜΞΝ";
    private const string ClanServerUrl = "https://discord.gg/lumen-clan";

    /// <summary>
    /// Guards connection and presence state. Monitor locks are reentrant, so Dispose can hold the
    /// lock while calling ClearPresence, which takes it again.
    /// </summary>
    private readonly object _sync = new();
    private DiscordRpcClient? _client;
    /// <summary>
    /// Last presence built by a caller. It is kept across disconnects so RepublishLastPresence can
    /// resend it after reconnecting.
    /// </summary>
    private DiscordRPC.RichPresence? _lastPresence;
    /// <summary>
    /// Holds the key of the desired presence, while _lastSentPresenceKey holds the key actually
    /// delivered. When the two match, SetPresence skips the send, and clearing the delivered key on
    /// disconnect lets the next send through.
    /// </summary>
    private string? _desiredPresenceKey;
    private string? _lastSentPresenceKey;
    /// <summary>
    /// _syncTimestamps times the waiting presence and _profileTimestamps times the profile
    /// presence; _profileTimestampKey decides when the profile timer restarts.
    /// </summary>
    private Timestamps? _syncTimestamps;
    private Timestamps? _profileTimestamps;
    private string? _profileTimestampKey;
    /// <summary>
    /// Set true as soon as Initialize succeeds and again on READY; a close, an error or a failed
    /// call sets it false.
    /// </summary>
    private bool _isConnected;

    public bool IsConnected => _isConnected;

    private DateTimeOffset _lastPresenceSetUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastConnectAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastRepublishUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Minimum gap between connect attempts, and between unforced republishes.
    /// </summary>
    private static readonly TimeSpan ConnectCooldown = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RepublishCooldown = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns true only when a client exists and is marked connected. If no Discord process is
    /// found, any existing client is torn down at once. Otherwise a new client is built at most
    /// once per ConnectCooldown: after a failed attempt at 10.0 s, calls before 11.0 s return false
    /// without retrying.
    /// </summary>
    public bool EnsureConnected()
    {
        if (!IsDiscordProcessRunning())
        {
            MarkDisconnected(true, "DISCORD PROCESS NOT FOUND");
            return false;
        }

        if (_client is not null && _isConnected)
        {
            return true;
        }

        if (DateTimeOffset.UtcNow - _lastConnectAttemptUtc < ConnectCooldown)
        {
            return false;
        }

        _lastConnectAttemptUtc = DateTimeOffset.UtcNow;

        try
        {
            // Disposes any stale client first, so it is not left running beside the replacement.
            DisposeClientOnly();

            _client = new DiscordRpcClient(AppConstants.DiscordApplicationId)
            {
                Logger = new ConsoleLogger
                {
                    Level = LogLevel.Warning
                }
            };

            // These handlers run on whatever thread DiscordRPC uses for events, so they take _sync,
            // as Tick, SetPresence, ClearPresence and Dispose do. READY forces a re-send because
            // Discord drops presence across reconnects.
            _client.OnReady += (_, _) =>
            {
                lock (_sync)
                {
                    _isConnected = true;
                    AppDiagnosticsService.WriteVerbose("DISCORD RPC | READY");
                    RepublishLastPresence(force: true);
                }
            };

            _client.OnClose += (_, args) =>
            {
                lock (_sync)
                {
                    AppDiagnosticsService.Write($"DISCORD RPC | CLOSE | {args.Code} | {args.Reason}");
                    MarkDisconnected(true, "RPC CLOSE");
                }
            };

            _client.OnError += (_, args) =>
            {
                lock (_sync)
                {
                    AppDiagnosticsService.Write($"DISCORD RPC | ERROR | {args.Code} | {args.Message}");
                    MarkDisconnected(true, "RPC ERROR");
                }
            };

            // A false result from Initialize counts as a failure: the client is disposed and the
            // cooldown applies to the next attempt.
            if (!_client.Initialize())
            {
                MarkDisconnected(true, "INITIALIZE FALSE");
                return false;
            }

            // The client is marked connected before READY arrives, so the stored presence is sent
            // right away; READY sends it again.
            _isConnected = true;
            RepublishLastPresence(force: true);
            return true;
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write("DISCORD RPC | CONNECT FAILED | " + ex.Message);
            MarkDisconnected(true, "CONNECT EXCEPTION");
            return false;
        }
    }

    /// <summary>
    /// Processes the client's pending work. An exception disposes the client so the next
    /// EnsureConnected rebuilds it. Does nothing when there is no client.
    /// </summary>
    public void Pump()
    {
        try
        {
            _client?.Invoke();
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write("DISCORD RPC | PUMP FAILED | " + ex.Message);
            MarkDisconnected(true, "PUMP EXCEPTION");
        }
    }

    /// <summary>
    /// Pumping first lets a close or error seen by the client mark it disconnected before the
    /// connection check. Tick then reconnects if needed and resends the stored presence once
    /// RepublishCooldown has passed. The result is read after the republish because a failed resend
    /// sets _isConnected to false.
    /// </summary>
    public bool Tick()
    {
        lock (_sync)
        {
            Pump();

            if (!EnsureConnected())
            {
                return false;
            }

            RepublishLastPresence(force: false);
            return _isConnected;
        }
    }

    /// <summary>
    /// The ??= keeps one start time across repeated calls, so the elapsed timer keeps counting
    /// until a profile presence with a new timestamp key, or ClearPresence, resets it. Because the
    /// key is fixed, repeat calls send nothing new.
    /// </summary>
    public void SetDestinyRunningPresence()
    {
        _syncTimestamps ??= Timestamps.Now;

        var presence = new DiscordRPC.RichPresence
        {
            Details = "Destiny 2 avviato!",
            State = "In attesa di attività...",
            Timestamps = _syncTimestamps,
            Assets = new Assets
            {
                LargeImageKey = "logo",
                LargeImageText = "ĿυΜΞΝ Destiny 2 Rich Presence"
            },
            Buttons = BuildButtons()
        };

        SetPresence(presence, "destiny-running");
    }

    public void SetDestinyProfilePresence(DestinyProfileSummary summary)
    {
        var details = summary.Presence.Details;
        var state = summary.Presence.State;
        // timestampKey covers only the character, activity hash and texts; presenceKey adds class,
        // light and membership. For example, light rising from 1990 to 2000 in the same activity
        // gives a new presenceKey, so the presence is resent, but the timer keeps its start.
        var timestampKey = $"{summary.CharacterId}:{summary.CurrentActivityHash}:{details}:{state}";
        var presenceKey =
            $"profile:{summary.CharacterId}:{summary.CurrentActivityHash}:{details}:{state}:{summary.ClassName}:{summary.Light}:{summary.MembershipType}:{summary.MembershipId}";

        // Il timer deve restare stabile tra refresh dello stesso personaggio/attività.
        // Reset solo quando cambia nome attività o personaggio.
        if (!string.Equals(_profileTimestampKey, timestampKey, StringComparison.Ordinal))
        {
            _profileTimestampKey = timestampKey;
            _profileTimestamps = Timestamps.Now;
            // Dropping the waiting timer means the next SetDestinyRunningPresence starts counting
            // from that call.
            _syncTimestamps = null;

            AppDiagnosticsService.WriteVerbose(
                $"DISCORD RPC | TIMESTAMP RESET | " +
                $"character={summary.CharacterId} | " +
                $"hash={summary.CurrentActivityHash} | " +
                $"details={details} | state={state}");
        }

        var presence = new DiscordRPC.RichPresence
        {
            Details = details,
            State = state,
            Timestamps = _profileTimestamps,
            Assets = new Assets
            {
                LargeImageKey = "logo",
                LargeImageText = "ĿυΜΞΝ Destiny 2 Rich Presence",
                SmallImageKey = DestinyDiscordAssetMapper.GetClassAssetKey(summary.ClassName),
                SmallImageText = $"{summary.ClassName} · Potere {summary.Light}"
            },
            Buttons = BuildButtons(summary)
        };

        SetPresence(presence, presenceKey);
    }

    /// <summary>
    /// Forgets the stored presence, both keys and both timers, so nothing is republished after a
    /// reconnect and the next presence starts fresh timing. The Discord call is made only while
    /// connected.
    /// </summary>
    public void ClearPresence()
    {
        lock (_sync)
        {
            _lastPresence = null;
            _desiredPresenceKey = null;
            _lastSentPresenceKey = null;
            _syncTimestamps = null;
            _profileTimestamps = null;
            _profileTimestampKey = null;
            _lastPresenceSetUtc = DateTimeOffset.MinValue;
            _lastRepublishUtc = DateTimeOffset.MinValue;

            try
            {
                if (_client is not null && _isConnected)
                {
                    _client.ClearPresence();
                }
            }
            catch (Exception ex)
            {
                AppDiagnosticsService.Write("DISCORD RPC | CLEAR FAILED | " + ex.Message);
                MarkDisconnected(true, "CLEAR EXCEPTION");
            }
        }
    }

    /// <summary>
    /// Records the presence as desired before checking the connection, so a presence set while
    /// disconnected is still delivered by the forced republish once the client connects. An
    /// unchanged key returns early: a refresh with the same character, activity, texts, class,
    /// light and membership sends nothing.
    /// </summary>
    private void SetPresence(DiscordRPC.RichPresence presence, string presenceKey, bool force = false)
    {
        lock (_sync)
        {
            _lastPresence = presence;
            _desiredPresenceKey = presenceKey;

            if (!EnsureConnected())
            {
                return;
            }

            if (!force &&
                string.Equals(_lastSentPresenceKey, presenceKey, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                _client!.SetPresence(presence);
                // The key is recorded only after the send returns, so a thrown send leaves it
                // unrecorded and a later call tries again.
                _lastSentPresenceKey = presenceKey;
                MarkPresenceSent(DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
            {
                AppDiagnosticsService.Write("DISCORD RPC | SET PRESENCE FAILED | " + ex.Message);
                MarkDisconnected(true, "SET PRESENCE EXCEPTION");
            }
        }
    }

    /// <summary>
    /// Resends the stored presence whatever its key. Unforced calls from Tick are limited to one
    /// per RepublishCooldown, so a presence sent at 12:00 is resent on the first tick at or after
    /// 12:05.
    /// </summary>
    private void RepublishLastPresence(bool force)
    {
        if (_lastPresence is null || _client is null || !_isConnected)
        {
            return;
        }

        if (!force && DateTimeOffset.UtcNow - _lastRepublishUtc < RepublishCooldown)
        {
            return;
        }

        try
        {
            _client.SetPresence(_lastPresence);
            var now = DateTimeOffset.UtcNow;
            _lastPresenceSetUtc = now;
            _lastRepublishUtc = now;

            // Aligns the delivered key with the presence just sent, so a following SetPresence
            // with the same key is skipped.
            if (!string.IsNullOrWhiteSpace(_desiredPresenceKey))
            {
                _lastSentPresenceKey = _desiredPresenceKey;
            }

            AppDiagnosticsService.WriteVerbose("DISCORD RPC | PRESENCE REPUBLISHED");
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write("DISCORD RPC | REPUBLISH FAILED | " + ex.Message);
            MarkDisconnected(true, "REPUBLISH EXCEPTION");
        }
    }

    /// <summary>
    /// Logs only when the state changes from connected to disconnected, so repeated failures while
    /// offline add no log lines.
    /// </summary>
    private void MarkDisconnected(bool disposeClient, string reason)
    {
        if (_isConnected)
        {
            AppDiagnosticsService.WriteVerbose("DISCORD RPC | DISCONNECTED | " + reason);
        }

        _isConnected = false;

        if (disposeClient)
        {
            DisposeClientOnly();
        }
    }

    /// <summary>
    /// Dispose exceptions are swallowed so the teardown finishes. The send bookkeeping is reset,
    /// but _lastPresence and _desiredPresenceKey are kept, which lets a reconnect republish them.
    /// </summary>
    private void DisposeClientOnly()
    {
        try
        {
            _client?.Dispose();
        }
        catch
        {
        }

        _client = null;
        _isConnected = false;
        _lastSentPresenceKey = null;
        _lastPresenceSetUtc = DateTimeOffset.MinValue;
        _lastRepublishUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Checks each of four process names in turn. The Process objects are disposed in finally, even
    /// on the early return, and an exception for one name moves on to the next.
    /// </summary>
    private static bool IsDiscordProcessRunning()
    {
        string[] names =
        {
            "Discord",
            "DiscordPTB",
            "DiscordCanary",
            "DiscordDevelopment"
        };

        foreach (var name in names)
        {
            var processes = Array.Empty<Process>();

            try
            {
                processes = Process.GetProcessesByName(name);
                if (processes.Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return false;
    }

    private static Button[]? BuildButtons()
    {
        if (string.IsNullOrWhiteSpace(ClanServerLabel) ||
            string.IsNullOrWhiteSpace(ClanServerUrl))
        {
            return null;
        }

        return new[]
        {
            new Button
            {
                Label = ClanServerLabel,
                Url = ClanServerUrl
            }
        };
    }

    /// <summary>
    /// Puts the clan button first, then the profile button when a profile link can be built.
    /// Take(2) keeps at most two buttons, and null is returned when there are none.
    /// </summary>
    private static Button[]? BuildButtons(DestinyProfileSummary summary)
    {
        var buttons = new List<Button>();

        if (!string.IsNullOrWhiteSpace(ClanServerLabel) &&
            !string.IsNullOrWhiteSpace(ClanServerUrl))
        {
            buttons.Add(new Button
            {
                Label = ClanServerLabel,
                Url = ClanServerUrl
            });
        }

        var profileUrl = BuildBungieProfileUrl(summary);
        if (!string.IsNullOrWhiteSpace(profileUrl))
        {
            buttons.Add(new Button
            {
                Label = "PROFILO BUNGIE",
                Url = profileUrl
            });
        }

        return buttons.Count == 0
            ? null
            : buttons.Take(2).ToArray();
    }

    private static string? BuildBungieProfileUrl(DestinyProfileSummary summary)
    {
        // No profile button is added without a positive membership type and a non-blank membership
        // id.
        if (summary.MembershipType <= 0 || string.IsNullOrWhiteSpace(summary.MembershipId))
        {
            return null;
        }

        return $"https://www.bungie.net/7/it/User/Profile/{summary.MembershipType}/{summary.MembershipId}";
    }

    /// <summary>
    /// Clears the presence on Discord while still connected, then disposes the client.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            ClearPresence();
            DisposeClientOnly();
        }
    }

    private void MarkPresenceSent(DateTimeOffset sentAt)
    {
        _lastPresenceSetUtc = sentAt;
        _lastRepublishUtc = sentAt;
    }
}
