/*
 * Gives .NET Framework a string.Replace that takes a StringComparison, by copying the text between
 * matches and putting newValue in place of each one.
 */
using System.Text;

namespace Lorritec.RichPresence.App;

/// <summary>
/// string.Replace with a StringComparison, which .NET Framework 4.8 lacks.
/// </summary>
internal static class StringReplaceExtensions
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new StringBuilder();
        var start = 0;
        int index;
        // The search restarts after the end of each match, so inserted text is never searched;
        // "aXa".Replace("a", "ab", …) gives "abXab".
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return result.Append(value, start, value.Length - start).ToString();
    }
}
