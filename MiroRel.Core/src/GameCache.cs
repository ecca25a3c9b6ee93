using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>La caché mantiene el juego en disco.
    /// objects/ guarda cada archivo una sola vez, con el nombre de su SHA-256.
    /// current.json apunta a los que hacen falta para jugar esta versión y
    /// previous.json a los de la anterior. Además hay un fichero para cada
    /// calidad (standard.json y tier-&lt;calidad&gt;.json) con la última build
    /// instalada para esa calidad. Las builds fijadas con Pin tampoco se borran.
    /// El SHA-256 se comprueba al escribir, no al arrancar.</summary>
    public sealed class GameCache
    {
        /// <summary>La build que el servidor anuncia para cada calidad. Nulo
        /// mientras no se conozca: entonces no se descarta nada.</summary>
        private Dictionary<string, string> serverBuilds;

        public string Root { get; }
        public string ObjectsDir { get { return Path.Combine(Root, "objects"); } }
        public string CurrentPath { get { return Path.Combine(Root, "current.json"); } }
        public string PreviousPath { get { return Path.Combine(Root, "previous.json"); } }

        /// <summary>Cada calidad guarda la última build que se instaló para ella,
        /// así que volver a una calidad ya instalada no descarga nada.</summary>
        public string StandardPath { get { return Path.Combine(Root, "standard.json"); } }
        public string TierPath(string tier) { return Path.Combine(Root, "tier-" + Tiers.OrStandard(tier) + ".json"); }

        private readonly object serverLock = new object();
        private readonly object pinLock = new object();
        private readonly Dictionary<string, InstalledBuild> pins = new Dictionary<string, InstalledBuild>(StringComparer.Ordinal);

        public GameCache(string root) { Root = root; }

        /// <summary>
        /// The map is copied. Null puts the cache back into "server builds unknown", where IsStale
        /// never reports anything.
        /// </summary>
        public void KnowServerBuilds(IDictionary<string, string> builds)
        {
            lock (serverLock)
                serverBuilds = builds == null ? null : new Dictionary<string, string>(builds, StringComparer.Ordinal);
        }

        /// <summary>
        /// Standard builds are never stale, and nothing is stale while the server's map is unknown.
        /// A tier missing from the map is stale. A tier mapped to null is not. Otherwise the build
        /// is stale when its id differs.
        /// </summary>
        private bool IsStale(InstalledBuild b)
        {
            if (b == null || Tiers.IsStandard(b.Tier)) return false;
            lock (serverLock)
            {
                if (serverBuilds == null) return false;
                string build;
                if (!serverBuilds.TryGetValue(b.Tier, out build)) return true;
                return build != null && build != b.Build;
            }
        }

        /// <summary>La build instalada de una calidad, nula si no hay ninguna.
        /// La estándar se lee de standard.json y las demás de su tier-*.json.</summary>
        public InstalledBuild LoadTier(string tier)
        {
            if (!Tiers.IsStandard(tier)) return LoadBuild(TierPath(tier));
            return LoadStandard();
        }

        /// <summary>Todas las builds instaladas, sin las nulas.</summary>
        public List<InstalledBuild> Installed()
        {
            // The same build can appear more than once, for example as current and as standard.
            // Callers only use the list as a set of objects.
            var all = new List<InstalledBuild> { LoadCurrent(), LoadPrevious(), LoadStandard() };
            foreach (string t in Tiers.All)
                if (!Tiers.IsStandard(t)) all.Add(LoadTier(t));
            return all.Where(b => b != null).ToList();
        }

        public string ObjectPath(string sha256) { return Path.Combine(ObjectsDir, sha256); }

        /// <summary>Marca una build como imprescindible: CollectGarbage no borra
        /// sus objetos. Con build nula se quita la marca.</summary>
        public void Pin(string slot, InstalledBuild build)
        {
            lock (pinLock)
            {
                // Passing a null build does the same as Unpin.
                if (build == null) pins.Remove(slot);
                else pins[slot] = build;
            }
        }

        public void Unpin(string slot)
        {
            lock (pinLock) pins.Remove(slot);
        }

        public List<InstalledBuild> Pinned()
        {
            lock (pinLock) return pins.Values.ToList();
        }

        public InstalledBuild LoadCurrent() { return LoadBuild(CurrentPath); }
        public InstalledBuild LoadPrevious() { return LoadBuild(PreviousPath); }
        public InstalledBuild LoadStandard() { return LoadBuild(StandardPath); }

        /// <summary>
        /// A missing file gives null. A read or format error is logged and gives null. File entries
        /// with an unsafe path, a malformed hash or a negative size are dropped silently, and for a
        /// duplicate path the later entry wins.
        /// </summary>
        private static InstalledBuild LoadBuild(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                Dictionary<string, object> o = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                var b = new InstalledBuild
                {
                    Build = JsonExt.Str(o, "build", null),
                    Base = JsonExt.Str(o, "base", null),
                    Version = GameBuild.CleanVersion(JsonExt.Str(o, "version", null)),
                    Tier = Tiers.OrStandard(JsonExt.Str(o, "tier", null)),
                };
                // RoundtripKind keeps the UTC kind written with "o" by Record. An unparsable date
                // leaves DateTime.MinValue.
                DateTime.TryParse(JsonExt.Str(o, "installed", null), null, DateTimeStyles.RoundtripKind, out b.InstalledUtc);
                var fb = JsonExt.Obj(o, "fallback");
                string fbTier = fb == null ? null : Tiers.Normalize(JsonExt.Str(fb, "tier", null));
                // This mirrors Record: a fallback is kept only on a standard build, and only when
                // it names a non-standard tier.
                if (fbTier != null && fbTier != "standard" && b.Tier == "standard")
                    b.Fallback = new TierFallback
                    {
                        Tier = fbTier,
                        Build = JsonExt.Str(fb, "build", null),
                        Reason = Tiers.FallbackReason(JsonExt.Str(fb, "reason", null)),
                    };
                foreach (object item in JsonExt.Arr(o, "files") ?? new List<object>())
                {
                    var f = item as Dictionary<string, object>;
                    if (f == null) continue;
                    var g = new GameFile
                    {
                        Path = JsonExt.Str(f, "path", null),
                        Size = JsonExt.Long(f, "size", -1),
                        Sha256 = JsonExt.Str(f, "sha256", null)
                    };
                    if (ManifestPath.IsSafe(g.Path) && Hashing.IsSha256Hex(g.Sha256) && g.Size >= 0) b.Files[g.Path] = g;
                }
                return b;
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException)
            {
                Log.Warn(Path.GetFileName(path) + " no se pudo leer: " + ex.Message);
                return null;
            }
        }

        /// <summary>¿Están en disco todos los archivos de este build, con su tamaño?
        /// No recalcula el SHA-256: eso ya se hizo al escribirlos.</summary>
        public bool IsComplete(InstalledBuild b)
        {
            // An empty file list counts as incomplete, so Activate refuses an empty record.
            if (b == null || b.Files.Count == 0) return false;
            foreach (GameFile f in b.Files.Values)
            {
                var info = new FileInfo(ObjectPath(f.Sha256));
                if (!info.Exists || info.Length != f.Size) return false;
            }
            return true;
        }

        /// <summary>Los objetos que faltan de un build: los de la versión anterior se aprovechan.</summary>
        public List<GameFile> Missing(GameBuild build)
        {
            var result = new List<GameFile>();
            // Objects are deduplicated by hash, so content listed under two paths is checked and
            // downloaded once, using the size of its first entry.
            var hechos = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameFile f in build.Files)
            {
                if (!hechos.Add(f.Sha256)) continue;
                var info = new FileInfo(ObjectPath(f.Sha256));
                if (!info.Exists || info.Length != f.Size) result.Add(f);
            }
            return result;
        }

        /// <summary>Descarga lo que falta, verifica y activa el build. Con todo ya
        /// presente no descarga ningún archivo.</summary>
        public async Task<SyncResult> SyncAsync(GameBuild build, Uri baseUrl, IFileFetcher fetcher,
            IProgress<SyncProgress> progress, CancellationToken ct, TierFallback fallback = null)
        {
            Directory.CreateDirectory(ObjectsDir);
            InstalledBuild current = LoadCurrent();
            List<GameFile> missing = Missing(build);

            // Sólo la calidad estándar registra desde qué calidad se cayó.
            if (!Tiers.IsStandard(build.Tier)) fallback = null;

            // The same build id alone is not enough; the file sets must also match by path, hash
            // and size.
            bool sameBuild = current != null && current.Build == build.Build && SameFiles(current, build);
            bool knownFallback = current != null && current.Tier == Tiers.OrStandard(build.Tier)
                && current.Version == GameBuild.CleanVersion(build.Version)
                && (current.Fallback == null ? fallback == null : current.Fallback.SameAs(fallback));
            // Nothing to download and nothing to record, so no file is written at all.
            if (missing.Count == 0 && sameBuild && knownFallback)
                return new SyncResult { Changed = false, Build = build.Build, Version = build.Version };

            // The files are present but the tier, version or fallback changed. Only current.json
            // is rewritten, previous.json is kept, and no garbage is collected.
            if (missing.Count == 0 && sameBuild)
            {
                WriteCurrent(build, baseUrl, keepPrevious: true, fallback: fallback);
                return new SyncResult { Changed = false, Build = build.Build, Version = build.Version };
            }

            // The free-space check runs before any download, using only the bytes still missing.
            long total = missing.Sum(f => f.Size);
            EnsureFreeSpace(total);

            long done = 0;
            var result = new SyncResult { Changed = true, Build = build.Build, Version = build.Version };
            for (int i = 0; i < missing.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                GameFile f = missing[i];
                string final = ObjectPath(f.Sha256);
                string part = final + ".part";
                Uri url = FileUrl(baseUrl, f.Path);
                // Saved so that after the file, done can be reset to exactly fileStart + f.Size,
                // however many bytes the callback counted.
                long fileStart = done;

                var p = new SyncProgress
                {
                    Phase = "download", FileIndex = i + 1, FileCount = missing.Count,
                    BytesTotal = total, CurrentFile = f.Path
                };
                progress?.Report(Clone(p, done));

                // The callback reports progress at most once every 100 ms.
                long lastReport = Environment.TickCount;
                await fetcher.FetchAsync(url, part, f.Size, n =>
                {
                    done += n;
                    long now = Environment.TickCount;
                    if (now - lastReport < 100) return;
                    lastReport = now;
                    progress?.Report(Clone(p, done));
                }, ct).ConfigureAwait(false);

                progress?.Report(Clone(new SyncProgress
                {
                    Phase = "verify", FileIndex = i + 1, FileCount = missing.Count,
                    BytesTotal = total, CurrentFile = f.Path
                }, done));

                // Un tamaño distinto al del manifiesto o un SHA-256 distinto
                // significan lo mismo: el fichero no es el que prometió el
                // servidor. Se tira y el error nombra el archivo.
                var recibido = new FileInfo(part);
                // Only this file's .part is removed. Objects already moved into place in earlier
                // iterations stay, so the next attempt skips them.
                if (!recibido.Exists || recibido.Length != f.Size)
                {
                    TryDelete(part);
                    throw new UpdateException(I18n.T("native.file_incomplete", ("path", f.Path)));
                }
                string hash = Hashing.Sha256File(part);
                if (!Hashing.FixedTimeEquals(hash, f.Sha256))
                {
                    TryDelete(part);
                    Log.Warn("SHA-256 distinto en " + f.Path + ": se esperaba " + f.Sha256 + ", llegó " + hash);
                    throw new UpdateException(I18n.T("native.file_damaged", ("path", f.Path)));
                }
                // Rename sobre un destino existente falla en Windows.
                if (File.Exists(final)) File.Delete(final);
                // The object gets its final name only after its size and hash match, so a name in
                // objects/ always refers to verified content.
                File.Move(part, final);

                result.Downloaded++;
                result.BytesDownloaded += f.Size;
                done = fileStart + f.Size;
            }

            progress?.Report(new SyncProgress
            {
                Phase = "switch", FileIndex = missing.Count, FileCount = missing.Count,
                BytesDone = total, BytesTotal = total
            });
            // Reinstalling the same build id does not push a copy of itself into previous.json.
            WriteCurrent(build, baseUrl, keepPrevious: sameBuild || (current != null && current.Build == build.Build),
                fallback: fallback);
            // This runs after current.json is switched, so objects of the new current and of
            // previous are both kept.
            CollectGarbage();

            Log.Info("build " + Short(build.Build) + (Tiers.IsStandard(build.Tier) ? "" : " (" + build.Tier + ")") + " instalado: "
                + result.Downloaded + " archivos nuevos, " + result.BytesDownloaded + " bytes");
            return result;
        }

        /// <summary>Vuelve a marcar como actual una build ya instalada, sin tocar
        /// la red y sin más comprobación que la de que sus archivos están en
        /// disco con el tamaño del manifiesto. false si falta algo o su base no
        /// es una URL válida, y entonces toca instalar de verdad.</summary>
        public bool Activate(InstalledBuild build, TierFallback fallback = null)
        {
            if (!IsComplete(build)) return false;
            InstalledBuild current = LoadCurrent();
            Uri baseUrl;
            // A record whose base is missing or not an absolute URL cannot be activated, because
            // WriteCurrent needs a base URL.
            if (!Uri.TryCreate(build.Base ?? "", UriKind.Absolute, out baseUrl)) return false;
            GameBuild g = build.ToGameBuild();
            if (!Tiers.IsStandard(g.Tier)) fallback = null;
            WriteCurrent(g, baseUrl, keepPrevious: current != null && current.Build == build.Build, fallback: fallback);
            CollectGarbage();
            Log.Info("build " + Short(build.Build) + (Tiers.IsStandard(build.Tier) ? "" : " (" + build.Tier + ")") + " otra vez actual, desde la caché");
            return true;
        }

        /// <summary>
        /// Every distinct object is rehashed. A missing or damaged one is deleted and its path
        /// added to Bad, so a later SyncAsync downloads it again. Checked counts distinct objects,
        /// not paths.
        /// </summary>
        public VerifyResult Verify(GameBuild build, IProgress<SyncProgress> progress, CancellationToken ct)
        {
            var res = new VerifyResult();
            var todos = new List<GameFile>();
            var hechos = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameFile f in build.Files)
                if (hechos.Add(f.Sha256)) todos.Add(f);
            long total = todos.Sum(f => f.Size), done = 0;
            long lastReport = 0;
            for (int i = 0; i < todos.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                GameFile f = todos[i];
                long now = Environment.TickCount;
                // The first file is always reported. After that, at most one report every 100 ms.
                if (i == 0 || now - lastReport >= 100)
                {
                    lastReport = now;
                    progress?.Report(new SyncProgress
                    {
                        Phase = "repair", FileIndex = i + 1, FileCount = todos.Count,
                        BytesDone = done, BytesTotal = total, CurrentFile = f.Path
                    });
                }
                string ruta = ObjectPath(f.Sha256);
                var info = new FileInfo(ruta);
                bool ok = info.Exists && info.Length == f.Size && Hashing.FixedTimeEquals(Hashing.Sha256File(ruta), f.Sha256);
                if (!ok) { TryDelete(ruta); res.Bad.Add(f.Path); }
                res.Checked++;
                done += f.Size;
            }
            progress?.Report(new SyncProgress { Phase = "repair", FileIndex = todos.Count, FileCount = todos.Count, BytesDone = total, BytesTotal = total });
            return res;
        }

        public long SizeOnDisk()
        {
            try
            {
                // Sums only the top-level files in objects/, including any leftover .part files.
                return Directory.Exists(ObjectsDir) ? new DirectoryInfo(ObjectsDir).GetFiles().Sum(f => f.Length) : 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return 0; }
        }

        /// <summary>Borra toda la caché. Quien llama debe haber cerrado antes el
        /// juego: con un fichero abierto el borrado de la carpeta falla.</summary>
        public long Clear()
        {
            // The size is measured before deleting. The record files go through TryDelete, but a
            // failure in Directory.Delete propagates to the caller.
            long antes = SizeOnDisk();
            string[] quitar = new[] { CurrentPath, PreviousPath, StandardPath, CurrentPath + ".tmp", StandardPath + ".tmp",
                Path.Combine(Root, "manifest-cache.json") };
            foreach (string f in quitar) TryDelete(f);
            foreach (string tier in Tiers.All)
                if (tier != "standard")
                {
                    TryDelete(Path.Combine(Root, "manifest-cache-" + tier + ".json"));
                    TryDelete(TierPath(tier));
                    TryDelete(TierPath(tier) + ".tmp");
                }
            if (Directory.Exists(ObjectsDir)) Directory.Delete(ObjectsDir, recursive: true);
            Log.Info("caché del juego borrada (" + antes + " bytes)");
            return antes;
        }

        /// <summary>
        /// Each report gets its own object. Progress&lt;T&gt; can run handlers later on another
        /// context, and p is reused for the whole file.
        /// </summary>
        private static SyncProgress Clone(SyncProgress p, long done)
        {
            return new SyncProgress
            {
                Phase = p.Phase, FileIndex = p.FileIndex, FileCount = p.FileCount,
                BytesDone = done, BytesTotal = p.BytesTotal, CurrentFile = p.CurrentFile
            };
        }

        private static bool SameFiles(InstalledBuild b, GameBuild g)
        {
            if (b.Files.Count != g.Files.Count) return false;
            foreach (GameFile f in g.Files)
            {
                GameFile o;
                if (!b.Files.TryGetValue(f.Path, out o) || o.Sha256 != f.Sha256 || o.Size != f.Size) return false;
            }
            return true;
        }

        public static Uri FileUrl(Uri baseUrl, string path)
        {
            string codificado = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            return new Uri(baseUrl, codificado);
        }

        private void EnsureFreeSpace(long needed)
        {
            try
            {
                // DriveInfo throws ArgumentException for a UNC root, so the check is skipped for
                // network shares. A drive that is not ready is skipped too.
                string root = Path.GetPathRoot(Path.GetFullPath(Root));
                var drive = new DriveInfo(root);
                // Margen de 64 MB para el trabajo de renombrado y el resto del lanzador.
                if (drive.IsReady && drive.AvailableFreeSpace < needed + 64L * 1024 * 1024)
                    throw new UpdateException(I18n.T("native.disk_space", ("size", Format.Bytes(needed))), kind: "disk");
            }
            catch (ArgumentException) { } // ruta rara: otro error nos lo dirá después
        }

        /// <summary>
        /// This is the JSON shape LoadBuild reads back. "installed" uses the round-trip "o" format.
        /// </summary>
        private static Dictionary<string, object> Record(GameBuild build, string baseUrl, DateTime installedUtc, TierFallback fallback)
        {
            var rec = new Dictionary<string, object>
            {
                ["build"] = build.Build,
                ["base"] = baseUrl,
                ["tier"] = Tiers.OrStandard(build.Tier),
                ["installed"] = installedUtc.ToString("o"),
                ["files"] = build.Files.Select(f => (object)new Dictionary<string, object>
                { ["path"] = f.Path, ["size"] = f.Size, ["sha256"] = f.Sha256 }).ToList()
            };
            string s = GameBuild.CleanVersion(build.Version);
            // If CleanVersion returns null, the "version" key is left out rather than written as
            // null.
            if (s != null) rec["version"] = s;
            if (fallback != null && Tiers.IsStandard(build.Tier))
                rec["fallback"] = new Dictionary<string, object>
                { ["tier"] = fallback.Tier, ["build"] = fallback.Build, ["reason"] = fallback.Reason };
            return rec;
        }

        private static void WriteTemp(string tmp, Dictionary<string, object> rec)
        {
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(rec));
                s.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before the rename, so after a crash the
                // record is either the old one or the complete new one.
                s.Flush(true);
            }
        }

        /// <summary>
        /// A failed write is only logged. The install goes on, and current.json still holds the
        /// build.
        /// </summary>
        private void KeepTier(GameBuild build, string baseUrl, DateTime installedUtc)
        {
            string dest = Tiers.IsStandard(build.Tier) ? StandardPath : TierPath(build.Tier);
            try
            {
                string tmp = dest + ".tmp";
                WriteTemp(tmp, Record(build, baseUrl, installedUtc, null));
                // Move falla si el destino existe: entonces se sustituye con Replace.
                if (File.Exists(dest)) File.Replace(tmp, dest, null);
                else File.Move(tmp, dest);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn(Path.GetFileName(dest) + " no se pudo escribir: " + ex.Message);
            }
        }

        /// <summary>Guarda en el fichero de su calidad una build no estándar que
        /// aún no lo tiene, siempre que siga siendo la que anuncia el servidor.</summary>
        private void RecordIfUnrecorded(InstalledBuild b, string baseUrl)
        {
            // Only a non-standard, non-empty build that the server still announces, and whose tier
            // has no file yet, is recorded.
            if (b == null || Tiers.IsStandard(b.Tier) || b.Files.Count == 0 || IsStale(b)
                || File.Exists(TierPath(b.Tier))) return;
            KeepTier(b.ToGameBuild(), b.Base ?? baseUrl, b.InstalledUtc);
        }

        /// <summary>Activa el build instalado. current pasa a ser el nuevo y el
        /// current anterior pasa a previous, salvo con keepPrevious.</summary>
        private void WriteCurrent(GameBuild build, Uri baseUrl, bool keepPrevious, TierFallback fallback)
        {
            // La anterior se lee antes de moverla para poder guardarla en el
            // fichero de su calidad.
            InstalledBuild anterior = keepPrevious ? null : LoadCurrent();
            if (!keepPrevious)
            {
                // Both old builds are recorded before the switch, because the old previous.json is
                // deleted below without being kept anywhere else.
                RecordIfUnrecorded(anterior, baseUrl.ToString());
                RecordIfUnrecorded(LoadPrevious(), baseUrl.ToString());
            }
            var rec = Record(build, baseUrl.ToString(), DateTime.UtcNow, fallback);
            string tmp = CurrentPath + ".tmp";
            WriteTemp(tmp, rec);

            // On the first install the temp file is moved into place. For the same build,
            // current.json is replaced and previous.json is left alone. Otherwise the old
            // current.json becomes the new previous.json.
            if (!File.Exists(CurrentPath))
                File.Move(tmp, CurrentPath);
            else if (keepPrevious)
                File.Replace(tmp, CurrentPath, null);
            else
            {
                if (File.Exists(PreviousPath)) File.Delete(PreviousPath);
                File.Replace(tmp, CurrentPath, PreviousPath);
            }

            // A standard build always refreshes standard.json.
            if (Tiers.IsStandard(build.Tier))
            {
                KeepTier(build, baseUrl.ToString(), DateTime.UtcNow);
                return;
            }
            // El fichero de la calidad se sobrescribe salvo que guarde la build que
            // el servidor sigue anunciando y la instalada ya no sea esa.
            var servida = new InstalledBuild { Build = build.Build, Tier = Tiers.OrStandard(build.Tier) };
            InstalledBuild registrada = LoadTier(build.Tier);
            // Skipped only when the tier file holds a different build that the server still
            // announces and the one being installed is no longer announced.
            if (registrada == null || registrada.Build == build.Build || !IsStale(servida) || IsStale(registrada))
                KeepTier(build, baseUrl.ToString(), DateTime.UtcNow);
            // La estándar desde la que se bajó de calidad también queda recogida:
            // su build es la que hay que pedir al volver.
            if (anterior != null && Tiers.IsStandard(anterior.Tier) && anterior.Build != build.Build
                && anterior.Files.Count > 0)
            {
                InstalledBuild ya = LoadStandard();
                if (ya == null || ya.Build != anterior.Build)
                    KeepTier(anterior.ToGameBuild(), anterior.Base ?? baseUrl.ToString(), anterior.InstalledUtc);
            }
        }

        /// <summary>Olvida los ficheros de calidad cuya build ya no anuncia el
        /// servidor y borra los objetos que no usa ninguna build instalada ni
        /// fijada. Devuelve cuántos objetos se borraron.</summary>
        public int CollectGarbage()
        {
            // Stale tier files are removed first, so their objects can be collected in this same
            // pass.
            foreach (string tier in Tiers.All)
            {
                if (Tiers.IsStandard(tier)) continue;
                InstalledBuild b = LoadTier(tier);
                if (b != null && IsStale(b))
                {
                    Log.Info(Path.GetFileName(TierPath(tier)) + ": la build " + Short(b.Build)
                        + " ya no es la del servidor, se olvida");
                    TryDelete(TierPath(tier));
                }
            }
            // Hash matching ignores case. Anything in objects/ not named exactly by a kept hash,
            // including .part files, is deleted.
            var guardar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (InstalledBuild keep in Installed().Concat(Pinned()))
                foreach (GameFile f in keep.Files.Values) guardar.Add(f.Sha256);
            int removed = 0;
            if (!Directory.Exists(ObjectsDir)) return 0;
            foreach (string f in Directory.GetFiles(ObjectsDir))
            {
                string nombre = Path.GetFileName(f);
                if (!guardar.Contains(nombre) && TryDelete(f)) removed++;
            }
            return removed;
        }

        /// <summary>Borra sin lanzar si el fichero está en uso: el siguiente
        /// intento lo vuelve a probar.</summary>
        private static bool TryDelete(string path)
        {
            // Also returns true when the file was already absent.
            try { if (File.Exists(path)) File.Delete(path); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static string Short(string build)
        {
            return string.IsNullOrEmpty(build) ? "?" : build.Substring(0, Math.Min(12, build.Length));
        }
    }

    public static class Format
    {
        /// <summary>Tamaño legible en la cultura de la interfaz, con la unidad
        /// traducida.</summary>
        public static string Bytes(long n)
        {
            CultureInfo ci = I18n.Culture;
            // Uses binary units: 1,572,864 bytes gives 1.5 (or 1,5 in Spanish) followed by the
            // translated MB unit. The no-break space keeps the number and unit on one line.
            if (n >= 1024d * 1024 * 1024) return (n / (1024d * 1024 * 1024)).ToString("0.00", ci) + "\u00A0" + I18n.T("unit.gb");
            if (n >= 1024 * 1024) return (n / (1024d * 1024)).ToString("0.0", ci) + "\u00A0" + I18n.T("unit.mb");
            if (n >= 1024) return (n / 1024d).ToString("0", ci) + "\u00A0" + I18n.T("unit.kb");
            return n.ToString(ci) + "\u00A0" + I18n.T("unit.b");
        }
    }

    /// <summary>Un archivo listo para mandarle al juego: un cuerpo abierto y las
    /// cabeceras. Decompressed indica que el cuerpo sale descomprimido; Length
    /// es -1 cuando no se conoce su tamaño.</summary>
    public sealed class CachedResponse
    {
        public Stream Body;
        public string Headers;
        public long Length = -1;
        public string RelPath;
        public string Build;
        public bool Decompressed;
    }
}
