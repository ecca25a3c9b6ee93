using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiroRel.Core
{
    /// <summary>
    /// El manifiesto de actualización: la build del juego ({"build", "base", "version", "files": [{"path",
    /// "size", "sha256"}]}), el lanzador vigente ("launcher": {"version", "min_version", "url", "size",
    /// "sha256"}) y las otras calidades ("tiers": {"hd": {"manifest", "build", "bytes"}}). El de una calidad
    /// tiene la misma forma, sin "launcher" ni "tiers".
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// Null until Parse fills it; Parse always sets it or throws.
        /// </summary>
        public GameBuild Game { get; private set; }
        public LauncherRelease Launcher { get; private set; }
        public Dictionary<string, TierEntry> Tiers { get; } = new Dictionary<string, TierEntry>(StringComparer.Ordinal);

        public static UpdateManifest Parse(string body) { return Parse(body, null); }

        /// <summary>Lee un manifiesto; su build es de la calidad <paramref name="tier"/>. FormatException si
        /// no vale.</summary>
        public static UpdateManifest Parse(string body, string tier)
        {
            // Checks run in order: build, then a non-empty file list, then every file entry.
            // Launcher and tiers are optional and are never validated here.
            var o = Json.ParseObject(body);
            var m = new UpdateManifest();
            var g = new GameBuild
            {
                Build = JsonExt.Str(o, "build", null),
                Base = JsonExt.Str(o, "base", null),
                Version = JsonExt.Str(o, "version", null),
                Tier = MiroRel.Core.Tiers.IsStandard(tier) ? null : MiroRel.Core.Tiers.OrStandard(tier)
            };
            if (string.IsNullOrEmpty(g.Build)) throw new FormatException("el manifiesto no dice su build");
            var files = JsonExt.Arr(o, "files");
            if (files == null || files.Count == 0) throw new FormatException("el manifiesto no lista archivos");
            foreach (object item in files)
            {
                var f = item as Dictionary<string, object>;
                var file = new GameFile
                {
                    Path = JsonExt.Str(f, "path", null),
                    Size = JsonExt.Long(f, "size", -1),
                    Sha256 = JsonExt.Str(f, "sha256", null)?.ToLowerInvariant()
                };
                // A single bad entry rejects the whole manifest. Size defaults to -1, so an entry
                // without a size fails here.
                if (!ManifestPath.IsSafe(file.Path) || file.Size < 0 || !Hashing.IsSha256Hex(file.Sha256))
                    throw new FormatException("archivo no válido en el manifiesto: " + file.Path);
                g.Files.Add(file);
            }
            m.Game = g;

            var l = JsonExt.Obj(o, "launcher");
            if (l != null)
                m.Launcher = new LauncherRelease
                {
                    Version = JsonExt.Str(l, "version", null),
                    MinVersion = JsonExt.Str(l, "min_version", null),
                    Url = JsonExt.Str(l, "url", null),
                    Size = JsonExt.Long(l, "size", 0),
                    Sha256 = JsonExt.Str(l, "sha256", null)?.ToLowerInvariant()
                };
            foreach (var kv in JsonExt.Obj(o, "tiers") ?? new Dictionary<string, object>())
            {
                // Keys match case-insensitively. 'standard', unknown ids and non-object values are
                // skipped. Two keys that normalize to the same id leave the one read later.
                string id = MiroRel.Core.Tiers.Normalize(kv.Key);
                var e = kv.Value as Dictionary<string, object>;
                if (id == null || id == "standard" || e == null) continue;
                m.Tiers[id] = new TierEntry { Manifest = JsonExt.Str(e, "manifest", null), Build = JsonExt.Str(e, "build", null), Bytes = JsonExt.Long(e, "bytes", 0) };
            }
            return m;
        }
    }

    public sealed class TierEntry
    {
        public string Manifest { get; set; }
        public string Build { get; set; }
        public long Bytes { get; set; }
    }

    public sealed class LauncherRelease
    {
        public string Version { get; set; }
        public string MinVersion { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class GameFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class GameBuild
    {
        /// <summary>
        /// 1 to 32 characters, and the first must be a letter or digit.
        /// </summary>
        private static readonly Regex VersionText = new Regex(@"^[0-9A-Za-z][0-9A-Za-z.+_-]{0,31}$");

        public string Build { get; set; }
        public string Base { get; set; }
        public string Version { get; set; }
        public string Tier { get; set; }
        public List<GameFile> Files { get; set; } = new List<GameFile>();

        /// <summary>
        /// 0 for a build with no files.
        /// </summary>
        public long TotalBytes() { return Files.Sum(f => f.Size); }

        /// <summary>La versión del juego para mostrar y guardar, o null si no hay o no parece una.</summary>
        public static string CleanVersion(string version)
        {
            // " 1.4.2-beta " trims to "1.4.2-beta" and is kept; "-1", "" and anything longer than
            // 32 characters give null.
            string v = version?.Trim();
            return v != null && VersionText.IsMatch(v) ? v : null;
        }
    }

    /// <summary>Una build ya instalada en la caché (current.json, standard.json, tier-*.json).</summary>
    public sealed class InstalledBuild
    {
        public string Build { get; set; }
        public string Base { get; set; }
        public string Version { get; set; }
        public string Tier { get; set; }
        public DateTime InstalledUtc;
        public TierFallback Fallback { get; set; }
        public Dictionary<string, GameFile> Files { get; } = new Dictionary<string, GameFile>(StringComparer.Ordinal);

        public GameBuild ToGameBuild()
        {
            return new GameBuild { Build = Build, Base = Base, Version = Version, Tier = Tier, Files = Files.Values.ToList() };
        }
    }

    /// <summary>Desde qué calidad y build se bajó a la estándar, y por qué.</summary>
    public sealed class TierFallback
    {
        public string Tier { get; set; }
        public string Build { get; set; }
        public string Reason { get; set; }

        public bool SameAs(TierFallback other)
        {
            // An ordinal match on all three fields; a null other is never the same.
            return other != null && other.Tier == Tier && other.Build == Build && other.Reason == Reason;
        }
    }
}
