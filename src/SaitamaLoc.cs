/*
 * Picks between Russian and English text by the game's current language, treating only a language
 * named "ru" as Russian and anything else, including no language at all, as English.
 */
using RoR2;

namespace SaitamaMod
{
    // Выбор текста по языку игры: русский или английский
    public static class SaitamaLoc
    {
        public static bool IsRu
        {
            get
            {
                Language language = Language.currentLanguage;
                return language != null && language.name == "ru";
            }
        }

        public static string T(string ru, string en)
        {
            return IsRu ? ru : en;
        }

        public static string T(bool ru, string ruText, string enText)
        {
            return ru ? ruText : enText;
        }
    }
}
