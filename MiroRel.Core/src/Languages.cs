using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiroRel.Core
{
    /// <summary>
    /// The menu's supported languages.
    /// Each entry binds the views of the same language together:
    ///   - Tag:    our canonical code.
    ///   - Name:   the language's own name; Flag: the flag shown beside it.
    ///   - Locale: the system locale id.
    ///   - Game:   the game's language name.
    ///   - Setup:  the setup code.
    /// Spanish is the reference language, English the fallback.
    /// </summary>
    public static class Languages
    {
        public const string Reference = "es";
        public const string Fallback = "en";

        public sealed class Info
        {
            public string Tag, Name, Flag, Locale, Game, Setup;
        }

        public static readonly Info[] All = {
            new Info { Tag = "es", Name = "Español",     Flag = "mx", Locale = "es-MX",  Game = "SPANISH",   Setup = "es" },
            new Info { Tag = "en", Name = "English",     Flag = "us", Locale = "en-US",  Game = "ENGLISH",   Setup = "en" },
            new Info { Tag = "pt", Name = "Português",   Flag = "br", Locale = "pt-BR",  Game = "PORTUGUESE", Setup = "pt" },
            new Info { Tag = "fr", Name = "Français",    Flag = "fr", Locale = "fr-FR",  Game = "FRENCH",    Setup = "fr" },
            new Info { Tag = "tr", Name = "Türkçe",      Flag = "tr", Locale = "tr-TR",  Game = "TURKISH",   Setup = "tr" },
            new Info { Tag = "ko", Name = "한국어",       Flag = "kr", Locale = "ko-KR",  Game = "KOREAN",    Setup = "ko" },
            new Info { Tag = "ja", Name = "日本語",       Flag = "jp", Locale = "ja-JP",  Game = "JAPANESE",  Setup = "ja" },
            new Info { Tag = "zh-Hans", Name = "简体中文", Flag = "cn", Locale = "zh-CN",  Game = "S_CHINESE", Setup = "zhhans" },
            new Info { Tag = "zh-Hant", Name = "繁體中文", Flag = "tw", Locale = "zh-TW",  Game = "CHINESE",   Setup = "zhhant" }
        };

        public static IEnumerable<string> Tags { get { return All.Select(i => i.Tag); } }

        /// <summary>The row for a canonical tag; unknown input falls back to English.</summary>
        public static Info Get(string tag)
        {
            // Case-sensitive; First throws if the Fallback row is ever removed from All.
            return All.FirstOrDefault(i => i.Tag == tag) ?? All.First(i => i.Tag == Fallback);
        }

        /// <summary>Trimmed, canonical-case tag when supported, else null.</summary>
        public static string Normalize(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return null;
            // Returns the stored tag, so " ZH-HANS " gives "zh-Hans".
            return All.FirstOrDefault(i => string.Equals(i.Tag, tag.Trim(), StringComparison.OrdinalIgnoreCase))?.Tag;
        }

        /// <summary>
        /// A system locale name ("en-US", "en_US", "zh-Hans-CN" or a bare "ko") → our tag,
        /// or null when the language isn't supported.
        /// </summary>
        public static string FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Underscores become hyphens so "en_US" splits like "en-US".
            var tag = name.Trim().Replace('_', '-');
            // The whole tag is tried before splitting; otherwise "zh-Hans" would be taken apart by
            // the subtag rules below.
            var direct = Normalize(tag); // plain tags, "zh-Hans", "zh-Hant"
            if (direct != null) return direct;

            var p = tag.Split('-');
            var lang = p[0].ToLowerInvariant();
            if (lang == "zh")
            {
                // Walk every subtag until Traditional or Simplified shows up.
                foreach (var sub in p.Skip(1).Select(x => x.ToUpperInvariant()))
                {
                    // The first subtag that names a script or region wins, so "zh-Hans-TW" gives
                    // zh-Hans and "zh-TW" gives zh-Hant.
                    if (sub == "HANT" || sub == "CHT" || sub == "TW" || sub == "HK" || sub == "MO") return "zh-Hant";
                    if (sub == "HANS" || sub == "CHS" || sub == "CN" || sub == "SG") return "zh-Hans";
                }
                return "zh-Hans"; // unspecified Chinese defaults to Simplified
            }
            // For every other language the first subtag decides: the text never changes
            // with the country (es-ES and es-MX read the same).
            var info = All.FirstOrDefault(i => i.Tag == lang);
            return info?.Tag;
        }

        /// <summary>Whole-tag match first, then the culture's parents, before falling back
        /// to English.</summary>
        public static string FromCulture(CultureInfo culture)
        {
            // Walks e.g. zh-Hant-TW, then zh-Hant, then zh-Hant's parent; the invariant culture
            // has an empty Name, which ends the walk. A null culture yields English.
            for (var c = culture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
            {
                var m = FromName(c.Name);
                if (m != null) return m;
                // Stops a culture that is its own parent from looping forever.
                if (ReferenceEquals(c, c.Parent)) break;
            }
            return Fallback;
        }
    }
}
