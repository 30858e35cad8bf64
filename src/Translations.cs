/*
 * Translates English UI text into a language loaded from a YAML file, trying exact entries first
 * and then placeholder templates. Load reads the file's strings map, compiling keys that contain
 * {n} into anchored regex templates ordered longest pattern first, and putting the rest into an
 * exact dictionary. Translate reloads whenever the requested language differs from the loaded one
 * and caches top-level results. Inside a template match, each captured slot that is not a plain
 * numeric-looking value is translated again, up to three levels deep. Missing entries, or a file
 * that fails to load, leave the English text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdeTra
{
    internal static class Translations
    {
        /// <summary>
        /// Starts as English, which has no table, so the first request for another language
        /// triggers Load.
        /// </summary>
        private static Lang _loaded = Lang.En;
        private static Dictionary<string, string> _exact = new Dictionary<string, string>();
        private static List<Template> _templates = new List<Template>();
        /// <summary>
        /// Keyed by English text only, and cleared on each Load so entries always belong to the
        /// loaded language.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)\}");
        /// <summary>
        /// Matches values made only of digits, spaces and number punctuation, such as "12.5%" or "3
        /// / 10", which are copied into templates untranslated.
        /// </summary>
        private static readonly Regex PlainValue = new Regex(@"^[\s\d.,:%/+\-−×()]*$");

        private static string CodeOf(Lang lang)
        {
            return lang.ToString().ToLowerInvariant();
        }

        internal static string Translate(Lang lang, string en, int depth = 0)
        {
            if (string.IsNullOrEmpty(en))
                return en ?? "";
            if (lang != _loaded)
                Load(lang);

            string cached;
            // Only top-level calls read or write the cache, so fragments translated while filling
            // templates never enter it.
            if (depth == 0 && Cache.TryGetValue(en, out cached))
                return cached;

            string result = Find(en, depth) ?? en;
            if (depth == 0)
            {
                // Once it holds over 5000 entries the whole cache is dropped at once instead of
                // evicting single items.
                if (Cache.Count > 5000)
                    Cache.Clear();
                Cache[en] = result;
            }
            return result;
        }

        private static string Find(string en, int depth)
        {
            string exact;
            if (_exact.TryGetValue(en, out exact))
                return exact;

            foreach (var template in _templates)
            {
                // Probe is the template's longest literal piece, and an ordinal IndexOf check
                // skips the regex for text that cannot match.
                if (template.Probe.Length > 0 && en.IndexOf(template.Probe, StringComparison.Ordinal) < 0)
                    continue;
                var match = template.Pattern.Match(en);
                if (!match.Success)
                    continue;

                var values = new Dictionary<int, string>();
                for (int i = 0; i < template.Slots.Length; i++)
                {
                    string value = match.Groups[i + 1].Value;
                    // For the key "Sell {0} for {1}" and the text "Sell Wood for 25", "Wood" is
                    // translated again at depth 1 and "25" is kept as it is.
                    values[template.Slots[i]] = depth < 3 && !PlainValue.IsMatch(value)
                        ? Translate(_loaded, value, depth + 1)
                        : value;
                }
                // Placeholders may appear in any order or repeat in the translation, and a number
                // with no slot in the key is left as written.
                return Placeholder.Replace(template.Translation, p =>
                {
                    string value;
                    return values.TryGetValue(int.Parse(p.Groups[1].Value), out value) ? value : p.Value;
                });
            }
            return null;
        }

        internal static void Load(Lang lang)
        {
            _loaded = lang;
            Cache.Clear();
            _exact = new Dictionary<string, string>();
            _templates = new List<Template>();
            // Russian and English need no file, so their tables stay empty.
            if (lang == Lang.Ru || lang == Lang.En)
                return;

            string path = DataFiles.PathOf("lang/" + CodeOf(lang) + ".yaml");
            try
            {
                // Underscored naming maps the YAML keys version, language and strings onto
                // LangFile, and unknown keys are ignored.
                var file = new DeserializerBuilder()
                    .WithNamingConvention(UnderscoredNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build()
                    .Deserialize<LangFile>(File.ReadAllText(path));
                foreach (var pair in file?.Strings ?? new Dictionary<string, string>())
                {
                    if (string.IsNullOrEmpty(pair.Key) || string.IsNullOrEmpty(pair.Value))
                        continue;
                    if (Placeholder.IsMatch(pair.Key))
                    {
                        var template = Build(pair.Key, pair.Value);
                        if (template != null)
                            _templates.Add(template);
                    }
                    else
                    {
                        _exact[pair.Key] = pair.Value;
                    }
                }
                // Longer patterns go first, so "{0} of {1} left" is tried before "{0} left", which
                // would also match.
                _templates = _templates.OrderByDescending(t => t.Pattern.ToString().Length).ToList();
                Plugin.Log.LogInfo(string.Format("Localization: {0} — {1} texts, {2} templates", CodeOf(lang), _exact.Count, _templates.Count));
            }
            catch (Exception e)
            {
                // On failure the tables stay empty and _loaded keeps the requested language, so
                // Load is not retried on every call.
                Plugin.Log.LogWarning("Localization: " + path + " not read (" + e.Message + "); showing English");
            }
        }

        private static Template Build(string key, string translation)
        {
            // Splitting on a capturing group keeps the numbers, so even indices hold literal text
            // and odd indices hold slot numbers, e.g. "Sell {0} for {1}" gives "Sell ", "0", " for
            // ", "1", "".
            string[] parts = Placeholder.Split(key);
            var slots = new List<int>();
            var pattern = new StringBuilder("^");
            string probe = "";
            int literalChars = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    pattern.Append(Regex.Escape(parts[i]));
                    literalChars += parts[i].Count(c => !char.IsWhiteSpace(c));
                    if (parts[i].Length > probe.Length)
                        probe = parts[i];
                }
                else
                {
                    slots.Add(int.Parse(parts[i]));
                    // Lazy groups between the anchors let the following literal decide where each
                    // slot ends, and Singleline lets slots span line breaks.
                    pattern.Append("(.+?)");
                }
            }
            pattern.Append("$");
            // Keys such as "{0}" or "{0}: {1}" have under two non-space literal characters and are
            // dropped, since they would match almost any text.
            if (literalChars < 2)
                return null;

            return new Template
            {
                Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                Slots = slots.ToArray(),
                Probe = probe,
                Translation = translation
            };
        }

        private sealed class LangFile
        {
            public int Version { get; set; }
            public string Language { get; set; }
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        private sealed class Template
        {
            public Regex Pattern;
            /// <summary>
            /// Slot numbers in capture order, so Slots[i] is the placeholder filled by group i+1.
            /// </summary>
            public int[] Slots;
            public string Probe;
            public string Translation;
        }
    }
}
