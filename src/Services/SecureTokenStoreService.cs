/*
 * Stores Bungie tokens in a per-user file encrypted with DPAPI in CurrentUser scope, so only the
 * same Windows user can decrypt it. Save turns the relative lifetimes into absolute UTC expiries
 * and fills missing values from the previously stored token. Load reverses the encryption and
 * returns null when the file is absent or unreadable. StoredBungieToken checks those expiries.
 */
using Lorritec.RichPresence.App.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorritec.RichPresence.App.Services;

internal sealed class SecureTokenStoreService
{
    private readonly string _tokenFilePath;

    public SecureTokenStoreService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LUMEN_Destiny2_RichPresence");

        // Creates the folder up front so Save can write the file directly.
        Directory.CreateDirectory(folder);
        _tokenFilePath = Path.Combine(folder, "bungie-token.dat");
    }

    public void Save(BungieTokenData token)
    {
        Save(token, null);
    }

    public void Save(BungieTokenData token, StoredBungieToken? previousToken)
    {
        // A response without a refresh token or membership id keeps the previous value, so a
        // refresh does not lose it.
        var refreshToken = string.IsNullOrWhiteSpace(token.RefreshToken)
            ? previousToken?.RefreshToken
            : token.RefreshToken;

        // Lifetimes are shortened by 60 s with a 60 s floor: 3600 gives 3540 s and 30 gives 60 s.
        // A missing refresh lifetime keeps the previous expiry, or one hour from now if there is
        // none.
        var refreshExpiresAt = token.RefreshExpiresIn > 0
            ? DateTimeOffset.UtcNow.AddSeconds(Math.Max(token.RefreshExpiresIn - 60, 60))
            : previousToken?.RefreshExpiresAtUtc ?? DateTimeOffset.UtcNow.AddHours(1);

        var stored = new StoredBungieToken
        {
            AccessToken = token.AccessToken,
            RefreshToken = refreshToken,
            TokenType = token.TokenType,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(token.ExpiresIn - 60, 60)),
            RefreshExpiresAtUtc = refreshExpiresAt,
            MembershipId = string.IsNullOrWhiteSpace(token.MembershipId)
                ? previousToken?.MembershipId
                : token.MembershipId
        };

        var json = JsonSerializer.Serialize(stored);
        var plain = Encoding.UTF8.GetBytes(json);
        // The entropy must match the one used in Load; changing it makes existing files
        // undecryptable, and Load then returns null.
        var entropy = Encoding.UTF8.GetBytes("LUMEN_Destiny2_RichPresence");
        var encrypted = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_tokenFilePath, encrypted);
    }

    public StoredBungieToken? Load()
    {
        if (!File.Exists(_tokenFilePath))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(_tokenFilePath);
            var entropy = Encoding.UTF8.GetBytes("LUMEN_Destiny2_RichPresence");
            var plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            return JsonSerializer.Deserialize<StoredBungieToken>(json);
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_tokenFilePath))
        {
            File.Delete(_tokenFilePath);
        }
    }
}

internal sealed class StoredBungieToken
{
    public string AccessToken { get; set; } = null!;
    public string? RefreshToken { get; set; }
    public string TokenType { get; set; } = null!;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset RefreshExpiresAtUtc { get; set; }
    public string? MembershipId { get; set; }

    /// <summary>
    /// Validity is judged against the current time; because Save subtracted 60 s, a token counts as
    /// expired a minute early.
    /// </summary>
    public bool HasValidAccessToken()
    {
        return !string.IsNullOrWhiteSpace(AccessToken) && ExpiresAtUtc > DateTimeOffset.UtcNow;
    }

    public bool HasValidRefreshToken()
    {
        return !string.IsNullOrWhiteSpace(RefreshToken) && RefreshExpiresAtUtc > DateTimeOffset.UtcNow;
    }
}
