/*
 * Values for the clan membership check, from unchecked through checking to allowed, denied or
 * unavailable.
 */
namespace Lorritec.RichPresence.App;

internal enum ClanAccessState
{
    Unknown,
    Checking,
    Allowed,
    Denied,
    Unavailable
}
