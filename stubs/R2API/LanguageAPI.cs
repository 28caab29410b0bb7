// Stand-in for R2API's LanguageAPI: tokens added by mods, for one language or (without one) as the
// fallback for every language; the game's Language tables read them. Not R2API's code.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class LanguageAPI
    {
        private static readonly Dictionary<string, string> generic = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, string>> byLanguage = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds a token's text for every language that has no text of its own for it.</summary>
        public static void Add(string key, string value)
        {
            generic[key] = value;
            foreach (Language language in Language.Loaded)
                if (!HasSpecific(language.name, key)) language.SetStringByToken(key, value);
        }

        /// <summary>Adds a token's text for one language; it wins over the text for every language.</summary>
        public static void Add(string key, string value, string language)
        {
            if (string.IsNullOrEmpty(language)) { Add(key, value); return; }
            if (!byLanguage.TryGetValue(language, out Dictionary<string, string> table))
                byLanguage[language] = table = new Dictionary<string, string>();
            table[key] = value;
            Language.Get(language).SetStringByToken(key, value);
        }

        private static bool HasSpecific(string language, string key)
            => byLanguage.TryGetValue(language, out Dictionary<string, string> table) && table.ContainsKey(key);

        /// <summary>Writes every registered token into a language table that has just been created.</summary>
        internal static void FillLanguage(Language language)
        {
            foreach (var pair in generic) language.SetStringByToken(pair.Key, pair.Value);
            if (byLanguage.TryGetValue(language.name, out Dictionary<string, string> table))
                foreach (var pair in table) language.SetStringByToken(pair.Key, pair.Value);
        }

        internal static void Clear()
        {
            generic.Clear();
            byLanguage.Clear();
        }
    }
}
