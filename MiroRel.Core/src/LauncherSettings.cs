using System;
using System.Collections.Generic;
using System.IO;

namespace MiroRel.Core
{
    /// <summary>
    /// settings.json con escritura atómica: idioma, calidad del juego y última pista de música.
    /// </summary>
    public sealed class LauncherSettings
    {
        /// <summary>Claves de versiones viejas; si aparecen, el fichero se reescribe limpio en el próximo guardado.</summary>
        public static readonly string[] LegacyKeys = { "on_play" };

        private readonly string path;
        private string quality = "standard";
        private string musicLast;

        /// <summary>Última pista elegida en el lanzador; sólo se acepta un id de pista válido.</summary>
        public string MusicLast
        {
            get { return musicLast; }
            // An invalid id is stored as null, so Save leaves out "music_last".
            set { musicLast = IsTrackId(value) ? value : null; }
        }

        /// <summary>Una pista del juego: sólo minúsculas, dígitos, guion bajo y guion, hasta 32 caracteres.</summary>
        public static bool IsTrackId(string v)
        {
            // Null, empty or longer than 32 is rejected. Only ASCII passes, so uppercase letters
            // fail.
            if (string.IsNullOrEmpty(v) || v.Length > 32)
            {
                return false;
            }
            foreach (var c in v)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Idioma; null = el del sistema.</summary>
        public string Language { get; set; }

        public string Quality { get { return quality; } set { quality = Tiers.OrStandard(value); } }

        /// <summary>
        /// El fichero leído tenía claves que la versión vigente no usa; el primer guardado lo reescribe limpio.
        /// </summary>
        public bool HadLegacyKeys { get; private set; }

        public LauncherSettings(string path)
        {
            this.path = path;
        }

        public string FilePath { get { return path; } }

        public static LauncherSettings Load(string path)
        {
            var s = new LauncherSettings(path);
            try
            {
                if (!File.Exists(path))
                {
                    return s;
                }
                // A missing file, unparseable JSON or an IO or access error leaves the defaults.
                // Other exceptions propagate.
                var o = Json.TryParseObject(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (o == null)
                {
                    Log.Warn("settings.json no válido: se usan los valores por defecto");
                    return s;
                }
                s.Language = Languages.Normalize(JsonExt.Str(o, "language", null));
                // Passing null or an unknown value through the setter goes through
                // Tiers.OrStandard.
                s.Quality = JsonExt.Str(o, "quality", null);
                s.MusicLast = JsonExt.Str(o, "music_last", null);
                // Legacy keys are only flagged. Their values are never carried over.
                foreach (var k in LegacyKeys)
                {
                    if (o.ContainsKey(k))
                    {
                        s.HadLegacyKeys = true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("settings.json no se pudo leer: " + ex.Message);
            }
            return s;
        }

        public void Save()
        {
            var o = new Dictionary<string, object>();
            if (Language != null)
            {
                o["language"] = Language;
            }
            // Lo por defecto no se escribe: ausente se lee igual que "standard".
            if (!Tiers.IsStandard(Quality))
            {
                o["quality"] = Quality;
            }
            if (MusicLast != null)
            {
                o["music_last"] = MusicLast;
            }
            // The file is written to a temporary copy and then swapped in, so a failed write
            // leaves the old settings.json intact. File.Replace needs an existing destination,
            // which is why the first save uses Move.
            var tmp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF-8 without a BOM.
            File.WriteAllText(tmp, Json.Serialize(o), new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
            // Save writes only the current keys, so any legacy keys are gone now.
            HadLegacyKeys = false;
        }
    }
}
