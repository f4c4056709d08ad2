/*
 * Glyph kinds for the window's info, minimize and close controls.
 */
namespace Lorritec.RichPresence.App;

internal enum WindowGlyph
{
    Info,
    Minimize,
    Close
}
