/*
 * Visual kinds for dialogs: informational, neutral, warning, success and danger.
 */
namespace Lorritec.RichPresence.App;

internal enum LorritecDialogKind
{
    Info,
    InfoNeutral,
    Warning,
    Success,
    Danger
}
