/*
 * Two manifest languages: technical English, and Italian for display text.
 */
namespace Lorritec.RichPresence.App.Services;

internal enum ManifestLanguage
{
    TechnicalEnglish,
    DisplayItalian
}
