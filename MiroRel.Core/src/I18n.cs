using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MiroRel.Core
{
    /// <summary>
    /// Los textos del lanzador: un diccionario ui/i18n/&lt;idioma&gt;.json por idioma, con claves planas
    /// ("native.network") y argumentos con nombre ({path}). Lo que falta en el idioma elegido sale en
    /// inglés y, si tampoco está, la clave misma.
    /// </summary>
    public static class I18n
    {
        private static Dictionary<string, Dictionary<string, string>> dicts = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public static string Language { get; private set; } = Languages.Reference;

        public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

        /// <summary>Los idiomas con diccionario, en el orden del menú.</summary>
        public static IEnumerable<string> Available { get { return Languages.Tags.Where(dicts.ContainsKey).ToList(); } }

        public static string DirectoryOf(string uiDir) { return Path.Combine(uiDir, "i18n"); }

        /// <summary>Lee los diccionarios de la carpeta; uno que no se puede leer se anota y se salta.</summary>
        public static void Load(string dir)
        {
            var loaded = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (string tag in Languages.Tags)
            {
                string file = Path.Combine(dir, tag + ".json");
                if (!File.Exists(file)) continue;
                try
                {
                    var o = Json.ParseObject(File.ReadAllText(file, Encoding.UTF8));
                    loaded[tag] = o.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => (string)kv.Value, StringComparer.Ordinal);
                }
                catch (Exception ex) when (ex is IOException || ex is FormatException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("diccionario " + file + " no se pudo leer: " + ex.Message);
                }
            }
            dicts = loaded;
        }

        /// <summary>Cambia el idioma de los textos; uno no soportado pasa a ser el inglés.</summary>
        public static void Use(string lang)
        {
            Language = Languages.Get(Languages.Normalize(lang)).Tag;
            Culture = CultureInfo.GetCultureInfo(Languages.Get(Language).Locale);
        }

        /// <summary>Todos los textos del idioma actual, con el inglés donde falten: los de la página.</summary>
        public static Dictionary<string, string> Texts()
        {
            var all = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string tag in new[] { Languages.Fallback, Language })
                if (dicts.TryGetValue(tag, out var d))
                    foreach (var kv in d) all[kv.Key] = kv.Value;
            return all;
        }

        /// <summary>El texto de una clave con sus argumentos ({nombre}).</summary>
        public static string T(string key, params (string name, object value)[] args)
        {
            var d = dicts;
            string text;
            if (!(d.TryGetValue(Language, out var lang) && lang.TryGetValue(key, out text))
                && !(d.TryGetValue(Languages.Fallback, out var en) && en.TryGetValue(key, out text)))
                text = key;
            foreach (var a in args)
                text = text.Replace("{" + a.name + "}", Convert.ToString(a.value, Culture));
            return text;
        }
    }
}
