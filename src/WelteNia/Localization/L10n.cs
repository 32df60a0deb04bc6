using System.Collections.Generic;
using System.Globalization;

namespace WelteNia.Localization
{
    /// <summary>
    /// Texts in the player's language. The English text is the key, and the fallback for a
    /// language or a text that has no translation.
    /// </summary>
    internal static class L10n
    {
        private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables =
            new Dictionary<string, IReadOnlyDictionary<string, string>>();

        /// <summary>The system's UI language, as a two-letter code.</summary>
        internal static string Language => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        internal static void Register(string language, IReadOnlyDictionary<string, string> table) => Tables[language] = table;

        internal static string T(string en) =>
            en != null && Tables.TryGetValue(Language, out var table) && table.TryGetValue(en, out var text) ? text : en;
    }
}
