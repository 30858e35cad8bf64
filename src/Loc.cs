/*
 * Resolves UI text into the active language. Russian and English are taken straight from a pair of
 * arguments, or from a string that packs both around a separator. Ukrainian, French, German and
 * Polish translate the English side through Translations, which uses a YAML dictionary for each
 * language. Init copies the built-in dictionaries into the config folder. Translations loads a
 * dictionary only when Translate first sees a language other than the one already loaded. Current
 * is recomputed on every call, so a change in config or game language takes effect on the next
 * string and forces a reload.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;

namespace ValdeTra
{
    /// <summary>Переводы: английский/русский встроены в код, украинский/французский/немецкий/польский — в lang/*.yaml.</summary>
    internal static class Loc
    {
        /// <summary>A string that carries both languages packed into one: Russian first, English after.</summary>
        private const char Separator = '\u001F';

        /// <summary>
        /// These codes must match both the embedded resource names and the lowercase Lang names
        /// that CodeOf produces, because Load reads "lang/" + CodeOf(lang) + ".yaml" from the files
        /// written here.
        /// </summary>
        internal static readonly string[] FileLanguages = { "uk", "fr", "de", "pl" };

        internal static void Init()
        {
            // Each language is wrapped on its own, so an exception for one file does not skip the
            // rest.
            foreach (var code in FileLanguages)
                try { DataFiles.Ensure("lang/" + code + ".yaml", "ValdeTra.lang." + code + ".yaml"); }
                catch (Exception e) { Plugin.Log.LogWarning("Localization: lang/" + code + ".yaml not written: " + e.Message); }
        }

        /// <summary>
        /// A forced config choice wins. Any other value, including null before the config is bound,
        /// falls through to the game's language setting.
        /// </summary>
        internal static Lang Current
        {
            get
            {
                var forced = PackConfig.Language?.Value;
                if (forced is LanguageChoice.Russian) return Lang.Ru;
                if (forced is LanguageChoice.English) return Lang.En;
                if (forced is LanguageChoice.Ukrainian) return Lang.Uk;
                if (forced is LanguageChoice.French) return Lang.Fr;
                if (forced is LanguageChoice.German) return Lang.De;
                if (forced is LanguageChoice.Polish) return Lang.Pl;

                // Before the game's Localization exists, the saved "language" preference is read
                // instead, with "English" as its default.
                var code = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : UnityEngine.PlayerPrefs.GetString("language", "English");
                switch (code)
                {
                    // Belarusian shares the Russian text. Any language not listed here, English
                    // included, yields English.
                    case "Russian":
                    case "Belarusian": return Lang.Ru;
                    case "Ukrainian": return Lang.Uk;
                    case "French": return Lang.Fr;
                    case "German": return Lang.De;
                    case "Polish": return Lang.Pl;
                    default: return Lang.En;
                }
            }
        }

        /// <summary>True, когда активен русский.</summary>
        internal static bool Russian => Current == Lang.Ru;

        /// <summary>T(ru, en) — русская строка, английская или перевод английской по словарю языка.</summary>
        internal static string T(string ru, string en)
        {
            // For the dictionary languages only the English argument is used, so the English
            // strings are the dictionary keys and the Russian argument is ignored.
            switch (Current)
            {
                case Lang.En:
                    return en;
                case Lang.Ru:
                    return ru;
                default:
                    return Translations.Translate(Current, en);
            }
        }

        /// <summary>The Russian/English pair packed into one string for a Both() field; Pick keeps one side.</summary>
        internal static string Both(string ru, string en) => ru + Separator + (en ?? ru ?? "");

        /// <summary>Resolves a packed string for display. Russian stays as written; other languages go through the word map.</summary>
        internal static string Pick(string text)
        {
            // Null becomes "" and an empty string stays empty.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            int i = text.IndexOf(Separator);
            // A string without the separator is returned unchanged in every language; it is not
            // looked up in the dictionary.
            if (i < 0) return text;

            switch (Current)
            {
                case Lang.Ru:
                    return text.Substring(0, i);
                case Lang.En:
                    return text.Substring(i + 1);
                default:
                {
                    var english = text.Substring(i + 1);
                    return Translations.Translate(Current, english);
                }
            }
        }

        /// <summary>
        /// Ru and En take one side no matter what the current language is. Without a separator both
        /// return the whole text, and null becomes "".
        /// </summary>
        internal static string Ru(string text) { int i = (text ?? "").IndexOf(Separator); return i >= 0 ? text.Substring(0, i) : (text ?? ""); }
        internal static string En(string text) { int i = (text ?? "").IndexOf(Separator); return i >= 0 ? text.Substring(i + 1) : (text ?? ""); }

        /// <summary>
        /// The capture stops at the first "}", so a prefab name inside a token cannot contain one.
        /// </summary>
        private static readonly Regex ItemToken = new Regex(@"\{item:([^}]+)\}");

        /// <summary>
        /// Pick, then every {item:Prefab} token becomes the item's name in the player's language.
        /// </summary>
        internal static string Render(string text) => ItemToken.Replace(Pick(text), m => Storage.ItemNames.Get(m.Groups[1].Value));

        /// <summary>The {item:Prefab} token that Render turns into the item's name.</summary>
        internal static string Item(string prefab) => "{item:" + prefab + "}";
    }

    /// <summary>Перевод английских строк на остальные языки по словарю lang/&lt;код&gt;.yaml: точные строки и шаблоны с {0}, {1}…
    /// Для русского и английского словарь не загружается.</summary>
    internal static class Translations
    {
        /// <summary>
        /// Starts as English with empty tables, which is exactly what Load(En) would leave. English
        /// therefore needs no load, and the first request for any other language calls Load.
        /// </summary>
        private static Lang _loaded = Lang.En;
        private static System.Collections.Generic.Dictionary<string, string> _exact =
            new System.Collections.Generic.Dictionary<string, string>();
        private static System.Collections.Generic.List<Template> _templates =
            new System.Collections.Generic.List<Template>();
        /// <summary>
        /// The cache is keyed by English text only, not by language. That works because Load clears
        /// it on every language change.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Cache =
            new System.Collections.Generic.Dictionary<string, string>();
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)\}");
        /// <summary>
        /// A captured value made only of digits, whitespace and number or arithmetic signs is
        /// copied as is rather than translated. An empty capture also matches.
        /// </summary>
        private static readonly Regex PlainValue = new Regex(@"^[\s\d\.,:%/\+\-−×\(\)]*$");

        private static string CodeOf(Lang lang) => lang.ToString().ToLowerInvariant();

        /// <summary>
        /// depth counts nested translations of template values. Only the top-level call reads and
        /// fills the cache. Text with no entry returns the English unchanged, and that result is
        /// cached too.
        /// </summary>
        internal static string Translate(Lang lang, string en, int depth = 0)
        {
            if (string.IsNullOrEmpty(en)) return en ?? "";
            if (lang != _loaded) Load(lang);
            string cached;
            if (depth == 0 && Cache.TryGetValue(en, out cached)) return cached;
            string result = Find(en, depth) ?? en;
            if (depth == 0)
            {
                // Past 5000 entries the whole cache is dropped before the new entry is stored.
                if (Cache.Count > 5000) Cache.Clear();
                Cache[en] = result;
            }
            return result;
        }

        /// <summary>
        /// Exact matches are tried first. Templates are then tried in their stored order, longest
        /// pattern first, and the first template that matches wins.
        /// </summary>
        private static string Find(string en, int depth)
        {
            string exact;
            if (_exact.TryGetValue(en, out exact)) return exact;

            foreach (var t in _templates)
            {
                // A cheap ordinal substring test on the longest literal part skips most templates
                // before the regex runs. An empty probe always goes on to the regex.
                if (t.Probe.Length > 0 && en.IndexOf(t.Probe, StringComparison.Ordinal) < 0) continue;
                var m = t.Pattern.Match(en);
                if (!m.Success) continue;

                var values = new System.Collections.Generic.Dictionary<int, string>();
                for (int g = 0; g < t.Slots.Length; g++)
                {
                    var value = m.Groups[g + 1].Value;
                    // Each captured value is translated in turn, down to three levels. At depth 3,
                    // values are copied raw.
                    values[t.Slots[g]] = depth < 3 && !PlainValue.IsMatch(value) ? Translate(_loaded, value, depth + 1) : value;
                }
                // A number in the translation with no matching slot is left as the literal "{n}".
                return Placeholder.Replace(t.Translation, p =>
                    values.TryGetValue(int.Parse(p.Groups[1].Value), out var v) ? v : p.Value);
            }
            return null;
        }

        /// <summary>
        /// _loaded is set and the tables are emptied before the file is read. If the read fails,
        /// the tables stay empty, every string falls back to English, and no retry happens until
        /// the language changes.
        /// </summary>
        internal static void Load(Lang lang)
        {
            _loaded = lang;
            Cache.Clear();
            _exact = new System.Collections.Generic.Dictionary<string, string>();
            _templates = new System.Collections.Generic.List<Template>();
            if (lang == Lang.En || lang == Lang.Ru) return;

            var path = DataFiles.PathOf("lang/" + CodeOf(lang) + ".yaml");
            try
            {
                // The underscored convention maps Version, Language and Strings to the keys
                // "version", "language" and "strings". Keys it does not know are ignored.
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
                    .IgnoreUnmatchedProperties().Build();
                var file = deserializer.Deserialize<LangFile>(System.IO.File.ReadAllText(path));
                // An empty document, or one without strings, adds nothing.
                foreach (var kv in file?.Strings ?? new System.Collections.Generic.Dictionary<string, string>())
                {
                    // Any key containing a {n} placeholder becomes a template; other keys are
                    // exact matches, and a repeated exact key keeps the last value.
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                    if (Placeholder.IsMatch(kv.Key))
                    {
                        var t = Build(kv.Key, kv.Value);
                        if (t != null) _templates.Add(t);
                    }
                    else _exact[kv.Key] = kv.Value;
                }
                // самые длинные шаблоны — в первую очередь, чтобы «ценен 1» не съел «ценен 10»
                _templates = _templates.OrderByDescending(t => t.Pattern.ToString().Length).ToList();
                Plugin.Log.LogInfo($"Localization: {CodeOf(lang)} — {_exact.Count} texts, {_templates.Count} templates");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Localization: " + path + " not read (" + e.Message + "); showing English");
            }
        }

        /// <summary>
        /// Split with a capturing group puts the literal text at even indexes and the placeholder
        /// digits at odd ones. Example: "Worth {0} coins" splits into ["Worth ", "0", " coins"].
        /// That gives the pattern ^Worth\ (.+?)\ coins$, slots [0], 10 literal characters, and the
        /// probe "Worth ", because a later part of equal length does not replace it.
        /// </summary>
        private static Template Build(string key, string translation)
        {
            var parts = Placeholder.Split(key);
            var slots = new System.Collections.Generic.List<int>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder("^");
            string probe = "";
            int literalChars = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    sb.Append(Regex.Escape(parts[i]));
                    literalChars += parts[i].Count(c => !char.IsWhiteSpace(c));
                    if (parts[i].Length > probe.Length) probe = parts[i];
                }
                else
                {
                    slots.Add(int.Parse(parts[i]));
                    sb.Append("(.+?)");
                }
            }
            sb.Append("$");
            // Шаблон почти без постоянного текста совпал бы с чем угодно — такой пропускается.
            if (literalChars < 2) return null;
            // Singleline lets a slot capture line breaks.
            return new Template { Pattern = new Regex(sb.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant), Slots = slots.ToArray(), Probe = probe, Translation = translation };
        }

        /// <summary>
        /// Slots[g] holds the placeholder number of regex group g + 1.
        /// </summary>
        private sealed class Template
        {
            public Regex Pattern;
            public int[] Slots;
            public string Probe;
            public string Translation;
        }

        /// <summary>
        /// Describes the YAML file layout. Only Strings is read in this class.
        /// </summary>
        private sealed class LangFile
        {
            public int Version { get; set; }
            public string Language { get; set; }
            public System.Collections.Generic.Dictionary<string, string> Strings { get; set; } =
                new System.Collections.Generic.Dictionary<string, string>();
        }
    }
}
