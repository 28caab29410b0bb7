// Stand-in for the game's (RoR2) text tables: Language, one table of token -> text per language,
// with English as the fallback. R2API's LanguageAPI feeds it. Not the game's code.
using System.Collections.Generic;

namespace RoR2
{
    public partial class Language
    {
        internal const string FallbackName = "en";
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public string name { get; }

        /// <summary>The language the game shows; English until a host switches (GameHost.SetLanguage).</summary>
        public static Language currentLanguage { get; internal set; }

        private Language(string name) { this.name = name; }

        /// <summary>The language of that name, created on first use with the strings registered for it.</summary>
        internal static Language Get(string name)
        {
            if (languages.TryGetValue(name, out Language found)) return found;
            var language = new Language(name);
            languages[name] = language;
            R2API.LanguageAPI.FillLanguage(language);
            return language;
        }

        internal static IEnumerable<Language> Loaded => languages.Values;

        /// <summary>The text of a token in this language, else in English, else the token itself.</summary>
        public string GetString(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out string text)) return text;
            if (name != FallbackName && Get(FallbackName).stringsByToken.TryGetValue(token, out text)) return text;
            return token;
        }

        public void SetStringByToken(string token, string text) => stringsByToken[token] = text;

        /// <summary>Forgets every language (a fresh boot) and makes English current.</summary>
        internal static void ResetAll()
        {
            languages.Clear();
            currentLanguage = Get(FallbackName);
        }

        static Language() { currentLanguage = Get(FallbackName); }
    }
}
