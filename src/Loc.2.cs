/*
 * Picks the display language and turns bilingual strings into the text for it. Current takes the
 * language from the pack's config setting when one is set, otherwise from the game's selected
 * language or the stored preference. T, Pick and Render return the Russian or English half
 * directly and send the English half through Translations for the other languages. Both packs a
 * Russian and English pair into one string, which Pick, Ru and En split again, and Render also
 * swaps item tokens for item names.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValdeTra
{
    internal static class Loc
    {
        /// <summary>
        /// A control character splits the halves, and only its first occurrence counts.
        /// </summary>
        private const char Separator = '\u001F';

        /// <summary>
        /// Captures the prefab name inside {item:...}, stopping at the first closing brace.
        /// </summary>
        private static readonly Regex ItemToken = new Regex(@"\{item:([^}]+)\}");

        /// <summary>
        /// These languages are served from YAML files, while Russian and English are built in and
        /// have none.
        /// </summary>
        internal static readonly string[] FileLanguages = new string[] { "uk", "fr", "de", "pl" };

        internal static void Init()
        {
            foreach (var code in FileLanguages)
            {
                // Each file is written on its own, so a failure for one language is logged and the
                // others still go ahead.
                try
                {
                    DataFiles.Ensure("lang/" + code + ".yaml", "ValdeTra.lang." + code + ".yaml");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Localization: lang/" + code + ".yaml not written: " + e.Message);
                }
            }
        }

        internal static Lang Current
        {
            get
            {
                // This is null while the config is unbound, and any value not listed below also
                // falls through to the game's language.
                LanguageChoice? choice = PackConfig.Language?.Value;
                if (choice.HasValue)
                {
                    switch (choice.GetValueOrDefault())
                    {
                        case LanguageChoice.Russian: return Lang.Ru;
                        case LanguageChoice.English: return Lang.En;
                        case LanguageChoice.Ukrainian: return Lang.Uk;
                        case LanguageChoice.French: return Lang.Fr;
                        case LanguageChoice.German: return Lang.De;
                        case LanguageChoice.Polish: return Lang.Pl;
                    }
                }

                // Before the game's Localization exists, the saved "language" preference is used,
                // and it defaults to English.
                string language = Localization.instance != null
                    ? Localization.instance.GetSelectedLanguage()
                    : PlayerPrefs.GetString("language", "English");
                switch (language)
                {
                    case "Russian":
                    case "Belarusian":
                        return Lang.Ru;
                    case "Ukrainian":
                        return Lang.Uk;
                    case "French":
                        return Lang.Fr;
                    case "German":
                        return Lang.De;
                    case "Polish":
                        return Lang.Pl;
                    default:
                        return Lang.En;
                }
            }
        }

        internal static bool Russian
        {
            get { return Current == Lang.Ru; }
        }

        internal static string T(string ru, string en)
        {
            var lang = Current;
            switch (lang)
            {
                case Lang.En:
                    return en;
                case Lang.Ru:
                    return ru;
            }
            // Other languages are looked up from the English text, and the Russian argument is not
            // used for them.
            return Translations.Translate(lang, en, 0);
        }

        internal static string Both(string ru, string en)
        {
            // If en is null the Russian text fills both halves, so Pick still returns text for
            // every language.
            return ru + Separator + (en ?? ru ?? "");
        }

        internal static string Pick(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            int index = text.IndexOf(Separator);
            // Text without the separator is returned unchanged and untranslated for every
            // language.
            if (index < 0)
                return text;
            var lang = Current;
            if (lang == Lang.Ru)
                return text.Substring(0, index);
            string en = text.Substring(index + 1);
            if (lang != Lang.En)
                return Translations.Translate(lang, en, 0);
            return en;
        }

        internal static string Ru(string text)
        {
            // Text without the separator counts as both halves, and null gives an empty string.
            int index = (text ?? "").IndexOf(Separator);
            if (index >= 0)
                return text.Substring(0, index);
            return text ?? "";
        }

        internal static string En(string text)
        {
            int index = (text ?? "").IndexOf(Separator);
            if (index >= 0)
                return text.Substring(index + 1);
            return text ?? "";
        }

        internal static string Render(string text)
        {
            // The language is picked first and tokens are replaced afterwards, so a translated
            // line must keep its {item:...} tokens for names to appear.
            return ItemToken.Replace(Pick(text), m => Storage.ItemNames.Get(m.Groups[1].Value));
        }

        internal static string Item(string prefab)
        {
            // Builds the token Render expects, e.g. Item("Wood") gives {item:Wood}.
            return "{item:" + prefab + "}";
        }
    }
}
