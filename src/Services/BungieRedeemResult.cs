/*
 * Reports the outcome of redeeming a Bungie token: a success flag, a message, and the token on
 * success.
 */
using Lorritec.RichPresence.App.Models;

namespace Lorritec.RichPresence.App.Services;

internal sealed record BungieRedeemResult(bool Success, string Message, BungieTokenData? Token)
{
    public static BungieRedeemResult Ok(BungieTokenData token) =>
        new(true, "Token Bungie ricevuto correttamente.", token);

    /// <summary>
    /// Failures always carry a null Token.
    /// </summary>
    public static BungieRedeemResult Fail(string message) =>
        new(false, message, null);
}
