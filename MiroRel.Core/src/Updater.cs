using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>
    /// Update engine: reads the update manifest, keeps the game cache on the build of the chosen quality and
    /// prepares the launcher's own installer when the server names a newer launcher.
    /// </summary>
    public sealed class Updater
    {
        /// <summary>Failure kind for problems with the files in the update folder, as opposed to the network.</summary>
        public const string InstallerFileKind = "update_file";

        /// <summary>How many times the downloaded installer is renamed into place before giving up.</summary>
        public int RenameAttempts { get; set; } = 5;

        /// <summary>Base delay between rename attempts; each retry waits this times the attempt number.</summary>
        public TimeSpan RenameDelay { get; set; } = TimeSpan.FromMilliseconds(200);

        /// <summary>The update manifest last read from the server this session, or null.</summary>
        public UpdateManifest LastManifest { get; private set; }

        // The quality the player chose and the per-quality manifests already read this session.
        private string tier = "standard";
        /// <summary>
        /// Guards tierManifests, which session-long fetches and the cache-only readers both touch.
        /// </summary>
        private readonly object tierLock = new object();
        private readonly Dictionary<string, UpdateManifest> tierManifests = new Dictionary<string, UpdateManifest>(StringComparer.Ordinal);

        private readonly ApiClient api;
        private readonly IFileFetcher fetcher;
        private readonly GameCache cache;
        private readonly string updateDir;
        private readonly string manifestCachePath;
        private readonly string ownVersion;

        public Updater(ApiClient api, IFileFetcher fetcher, GameCache cache, string updateDir, string ownVersion)
        {
            this.api = api;
            this.fetcher = fetcher;
            this.cache = cache;
            this.updateDir = updateDir;
            this.ownVersion = ownVersion;
            manifestCachePath = Path.Combine(cache.Root, "manifest-cache.json");
        }

        /// <summary>
        /// The quality chosen, 'standard' | 'hd' | 'ultra'. Unknown values become 'standard'.
        /// </summary>
        public string Tier { get { return tier; } set { tier = Tiers.OrStandard(value); } }

        /// <summary>A launcher version the player chose to skip; it is not downloaded again on its own.</summary>
        public string SkipVersion { get; set; }

        /// <summary>Whether this run continues a launcher handoff, so the game sync counts as its second step.</summary>
        public bool Continuing { get; set; }

        /// <summary>
        /// This tier's manifest cache file, one per tier.
        /// </summary>
        private string TierCachePath(string t)
        {
            // "hd" gives manifest-cache-hd.json. t is always a canonical id by the time it gets
            // here.
            return Path.Combine(cache.Root, "manifest-cache-" + t + ".json");
        }

        /// <summary>
        /// The full update manifest, cached with its ETag so an unchanged manifest comes back as 304 and is read from disk.
        /// </summary>
        public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct)
        {
            string etag = null;
            string cachedBody = null;
            // A missing, unreadable or non-JSON cache file just means no ETag is sent.
            Dictionary<string, object> cached = File.Exists(manifestCachePath) ? Json.TryParseObject(SafeRead(manifestCachePath)) : null;
            if (cached != null) { etag = JsonExt.Str(cached, "etag"); cachedBody = JsonExt.Str(cached, "body"); }

            // The ETag is sent only with a cached body, since a 304 is useless without a body to
            // reuse.
            ManifestFetch fetched = await api.GetManifestAsync(cachedBody != null ? etag : null, ct).ConfigureAwait(false);
            string body;
            // A 304 with no cached body falls through to the error branch and is reported as a
            // server error.
            if (fetched.Status == 304 && cachedBody != null) body = cachedBody;
            else if (fetched.Status == 200 && fetched.Body != null) body = fetched.Body;
            else
            {
                // Status 0 means no HTTP response at all, which is reported as offline rather than
                // as a server error.
                if (fetched.Status == 0) throw new UpdateException(Texts.Network, "offline");
                throw new UpdateException(I18n.T("native.manifest_http", ("status", fetched.Status)), "server");
            }

            UpdateManifest manifest;
            try { manifest = UpdateManifest.Parse(body); }
            catch (FormatException ex)
            {
                Log.Warn("manifiesto no válido: " + ex.Message);
                throw new UpdateException(I18n.T("native.manifest_bad"), "server");
            }

            // The cache is rewritten only on a 200 and only after the body parsed, so a bad
            // manifest never replaces a good cached one.
            if (fetched.Status == 200)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(manifestCachePath));
                    File.WriteAllText(manifestCachePath, Json.Serialize(new Dictionary<string, object> { { "etag", fetched.ETag }, { "body", body } }), new UTF8Encoding(false));
                }
                catch (IOException) { /* cache write failure is not fatal */ }
            }
            // Tell the cache which build the server currently names for every tier.
            cache.KnowServerBuilds(manifest.Tiers.ToDictionary(kv => kv.Key, kv => kv.Value.Build, StringComparer.Ordinal));
            return manifest;
        }

        /// <summary>
        /// One quality's manifest. 'standard' is the standard manifest itself; other qualities have their own manifest,
        /// cached in its own file with its ETag. Throws an 'unavailable' UpdateException if the index does not name the
        /// quality or the server no longer has its manifest.
        /// </summary>
        public async Task<UpdateManifest> FetchTierManifestAsync(UpdateManifest std, string wanted, CancellationToken ct)
        {
            wanted = Tiers.OrStandard(wanted);
            // The standard quality has no manifest of its own.
            if (wanted == "standard") return std;
            if (std == null || !std.Tiers.TryGetValue(wanted, out TierEntry entry))
            {
                throw new UpdateException(I18n.T("native.quality_unavailable", ("tier", Tiers.Name(wanted))), "unavailable");
            }

            string path = TierCachePath(wanted);
            string etag = null;
            string cachedBody = null;
            Dictionary<string, object> cached = File.Exists(path) ? Json.TryParseObject(SafeRead(path)) : null;
            if (cached != null) { etag = JsonExt.Str(cached, "etag"); cachedBody = JsonExt.Str(cached, "body"); }

            // A cached manifest that still carries the index build is used without asking the server again.
            if (cachedBody != null)
            {
                UpdateManifest fromCache = null;
                try { fromCache = UpdateManifest.Parse(cachedBody, wanted); }
                catch (FormatException) { fromCache = null; }
                // Used from the cache only when the index names a build and the cached manifest is
                // that build. With no build in the index, the server is always asked.
                if (fromCache != null && entry.Build != null && fromCache.Game.Build == entry.Build)
                {
                    lock (tierLock) { tierManifests[wanted] = fromCache; }
                    return fromCache;
                }
            }

            Uri manifestUrl = ResolveUrl(entry.Manifest, false);
            // Tier manifest URLs pass the same host/https rule as every other URL.
            ManifestFetch fetched = await api.GetManifestAsync(manifestUrl, cachedBody != null ? etag : null, ct).ConfigureAwait(false);
            string body;
            if (fetched.Status == 304 && cachedBody != null) body = cachedBody;
            else if (fetched.Status == 200 && fetched.Body != null) body = fetched.Body;
            else
            {
                if (fetched.Status == 0) throw new UpdateException(Texts.Network, "offline");
                // 404 and 410 mean the quality is gone; any other status is a server error.
                if (fetched.Status == 404 || fetched.Status == 410)
                {
                    // The server retired this tier: forget the manifest kept for it this session.
                    lock (tierLock) { tierManifests.Remove(wanted); }
                    throw new UpdateException(I18n.T("native.quality_unavailable", ("tier", Tiers.Name(wanted))), "unavailable");
                }
                throw new UpdateException(I18n.T("native.manifest_http", ("status", fetched.Status)), "server");
            }

            UpdateManifest manifest;
            try { manifest = UpdateManifest.Parse(body, wanted); }
            catch (FormatException ex)
            {
                Log.Warn("manifiesto de " + wanted + " no válido: " + ex.Message);
                throw new UpdateException(I18n.T("native.manifest_bad"), "server");
            }
            // A disagreement with the index is only logged and never fails the fetch.
            if (entry.Build != null && manifest.Game.Build != entry.Build)
            {
                // The manifest's own build is the one used.
                Log.Info("calidad " + wanted + ": el índice dice la build " + GameCache.Short(entry.Build) + " y su manifiesto la " + GameCache.Short(manifest.Game.Build) + " (se usa la del manifiesto)");
            }

            if (fetched.Status == 200)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, Json.Serialize(new Dictionary<string, object> { { "etag", fetched.ETag }, { "body", body } }), new UTF8Encoding(false));
                }
                catch (IOException) { /* cache write failure is not fatal */ }
            }
            lock (tierLock) { tierManifests[wanted] = manifest; }
            return manifest;
        }

        /// <summary>
        /// Fetch the standard manifest and then every other tier's the index names. A quality whose manifest cannot be
        /// read now is only logged.
        /// </summary>
        public async Task<UpdateManifest> RefreshTiersAsync(CancellationToken ct)
        {
            // Tiers are fetched in the fixed order of Tiers.All, whatever order the index lists
            // them in.
            UpdateManifest std = await FetchManifestAsync(ct).ConfigureAwait(false);
            LastManifest = std;
            foreach (string t in Tiers.All)
            {
                if (t == "standard" || !std.Tiers.ContainsKey(t)) continue;
                // Only UpdateException is absorbed; cancellation and other errors end the whole
                // refresh.
                try { await FetchTierManifestAsync(std, t, ct).ConfigureAwait(false); }
                catch (UpdateException ex) { Log.Info("calidad " + t + ": su manifiesto no se pudo leer ahora (" + ex.Kind + ")"); }
            }
            return std;
        }

        /// <summary>
        /// Whatever manifest is already known without asking the network: last fresh this session, else the standard
        /// manifest cache file on disk, else null.
        /// </summary>
        public UpdateManifest KnownManifest()
        {
            if (LastManifest != null) return LastManifest;
            Dictionary<string, object> cached = File.Exists(manifestCachePath) ? Json.TryParseObject(SafeRead(manifestCachePath)) : null;
            string body = cached != null ? JsonExt.Str(cached, "body") : null;
            if (body == null) return null;
            // A cache file that no longer parses is treated as no manifest at all.
            try { return UpdateManifest.Parse(body); }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// A quality's manifest, this session's if already read, else from its cache file, else null. A cache file is only
        /// used while its build agrees with the standard manifest's index entry for that tier.
        /// </summary>
        public UpdateManifest KnownTierManifest(string t)
        {
            t = Tiers.OrStandard(t);
            UpdateManifest std = KnownManifest();
            if (t == "standard") return std;
            lock (tierLock)
            {
                // A manifest kept this session is returned without checking it against the index
                // again.
                if (tierManifests.TryGetValue(t, out UpdateManifest memo)) return memo;
            }
            string path = TierCachePath(t);
            Dictionary<string, object> cached = File.Exists(path) ? Json.TryParseObject(SafeRead(path)) : null;
            string body = cached != null ? JsonExt.Str(cached, "body") : null;
            if (body == null) return null;
            try
            {
                UpdateManifest m = UpdateManifest.Parse(body, t);
                // A cache file whose build disagrees with the index is ignored. With no standard
                // manifest, or no build in the index, it is accepted.
                if (std != null && std.Tiers.TryGetValue(t, out TierEntry ix) && ix.Build != null && ix.Build != m.Game.Build) return null;
                lock (tierLock) { tierManifests[t] = m; }
                return m;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Every quality's status row, built from the known manifests and the caches without a network call.
        /// Total/Missing come from a manifest if one is known, otherwise from the index and the installed builds.
        /// </summary>
        public List<TierStatus> TierStatuses()
        {
            UpdateManifest std = KnownManifest();
            List<TierStatus> rows = new List<TierStatus>();
            List<InstalledBuild> installed = cache.Installed();
            foreach (string t in Tiers.All)
            {
                // Standard is always available; any other quality only while the index names it.
                TierStatus st = new TierStatus { Id = t, Available = t == "standard" || (std != null && std.Tiers.ContainsKey(t)) };
                GameBuild gb = t == "standard" ? (std != null ? std.Game : null) : KnownTierManifest(t)?.Game;
                try
                {
                    if (gb != null)
                    {
                        st.Known = true;
                        st.Total = gb.TotalBytes();
                        st.Missing = cache.Missing(gb).Sum(f => f.Size);
                        st.Installed = st.Missing == 0;
                    }
                    else
                    {
                        TierEntry ix = null;
                        if (std != null && t != "standard") std.Tiers.TryGetValue(t, out ix);
                        // With an index build, only an installed build of that exact build counts;
                        // without one, any complete installed build of the quality does.
                        InstalledBuild cur = installed.FirstOrDefault(b => b.Tier == t && ((ix != null && ix.Build != null) ? b.Build == ix.Build : true) && cache.IsComplete(b));
                        st.Total = ix != null ? ix.Bytes : 0;
                        // Once a standard manifest is known, a quality the index no longer names
                        // is not shown as installed, even if its files are still cached.
                        st.Installed = cur != null && (std == null || ix != null || t == "standard");
                        st.Missing = st.Installed ? 0 : st.Total;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("no se pudo revisar la caché para " + t + ": " + ex.Message);
                }
                rows.Add(st);
            }
            return rows;
        }

        private static string SafeRead(string path)
        {
            // Only I/O errors are absorbed. Callers treat null as no cache, because TryParseObject
            // is given the result.
            try { return File.ReadAllText(path, Encoding.UTF8); }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Whether the installed build differs from the manifest's game build or is incomplete. Reads only the caches.
        /// </summary>
        public bool GameOutOfDate(UpdateManifest m)
        {
            return GameOutOfDate(m != null ? m.Game : null);
        }

        public bool GameOutOfDate(GameBuild game)
        {
            // With no build to compare against, nothing counts as out of date.
            if (game == null) return false;
            InstalledBuild current = cache.LoadCurrent();
            return current == null || !string.Equals(current.Build, game.Build, StringComparison.Ordinal) || !cache.IsComplete(current);
        }

        /// <summary>
        /// The build a play action should sync to. Normally the requested quality's; when the index does not name that
        /// quality or its manifest is unavailable, the standard build is used and the quality is reported unavailable.
        /// </summary>
        private async Task<TierChoice> ChooseAsync(UpdateManifest std, string wanted, bool retry, CancellationToken ct)
        {
            wanted = Tiers.OrStandard(wanted);
            // std must not be null here; every caller passes a freshly fetched manifest.
            if (wanted == "standard") return new TierChoice { Game = std.Game };
            if (!std.Tiers.ContainsKey(wanted)) return new TierChoice { Game = std.Game, Unavailable = wanted };

            UpdateManifest requested;
            try { requested = await FetchTierManifestAsync(std, wanted, ct).ConfigureAwait(false); }
            catch (UpdateException ex) when (ex.Kind == "unavailable")
            {
                return new TierChoice { Game = std.Game, Unavailable = wanted };
            }
            // Unless retrying, an install that fell back from this very build of the wanted tier stays on the standard build.
            if (!retry)
            {
                InstalledBuild current = cache.LoadCurrent();
                // A fallback sticks only for the exact build that failed. Once the server names a
                // newer build of that quality, it is tried again.
                if (current?.Fallback != null && current.Fallback.Tier == wanted && current.Fallback.Build == requested.Game.Build)
                {
                    return new TierChoice { Game = std.Game, Fallback = current.Fallback };
                }
            }
            return new TierChoice { Game = requested.Game };
        }

        /// <summary>
        /// Copies a quality decision onto the outcome.
        /// </summary>
        private static void Note(UpdateOutcome o, TierChoice c)
        {
            o.TierUnavailable = c.Unavailable;
            o.TierFallback = c.Fallback;
            o.Tier = Tiers.OrStandard(c.Game?.Tier);
        }

        /// <summary>Reads the manifest, prepares a launcher self-update if one is due, otherwise syncs the game.</summary>
        public async Task<UpdateOutcome> RunAsync(IProgress<UpdateProgress> progress, CancellationToken ct, bool allowSelfUpdate = true)
        {
            // Recorded before any work, so a failure outcome still tells the window whether
            // something is playable.
            UpdateOutcome outcome = new UpdateOutcome { HasInstalledBuild = cache.IsComplete(cache.LoadCurrent()) };

            progress?.Report(new UpdateProgress { Phase = "manifest" });
            UpdateManifest m;
            try { m = await FetchManifestAsync(ct).ConfigureAwait(false); }
            catch (UpdateException ex)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = ex.Message;
                outcome.FailureKind = ex.Kind;
                return outcome;
            }

            LastManifest = m;

            // The quality decides which build this run syncs to.
            TierChoice choice = null;
            UpdateException choiceError = null;
            try
            {
                // A quality error is held back rather than returned, so the launcher version
                // checks below still run.
                choice = await ChooseAsync(m, Tier, false, ct).ConfigureAwait(false);
                Note(outcome, choice);
            }
            catch (UpdateException ex) { choiceError = ex; }
            // With no choice, staleness is measured against the standard build.
            outcome.GamePending = GameOutOfDate(choice != null ? choice.Game : m.Game);

            LauncherRelease rel = m.Launcher;
            // A launcher below the server's minimum version must update before it can play.
            if (rel != null && rel.MinVersion != null && VersionUtil.Compare(ownVersion, rel.MinVersion) < 0) outcome.LauncherTooOld = true;

            // A version the player skipped is not downloaded again on its own.
            bool skipThis = rel != null && SkipVersion != null && VersionUtil.Compare(rel.Version, SkipVersion) == 0 && IsNewer(rel, ownVersion);
            if (skipThis)
            {
                outcome.SkippedVersion = rel.Version;
                Log.Info("autoactualización: la " + rel.Version + " no se instaló hace un momento; no se vuelve a intentar sola");
                // A skipped version does not excuse a launcher below the minimum.
                if (outcome.LauncherTooOld)
                {
                    outcome.Kind = UpdateKind.Failed;
                    outcome.Message = I18n.T("native.install_failed", ("version", rel.Version), ("own", ownVersion));
                    outcome.FailureKind = "too_old";
                    outcome.RequiredVersion = rel.MinVersion;
                    return outcome;
                }
            }
            if (allowSelfUpdate && !skipThis && rel != null && IsNewer(rel, ownVersion))
            {
                try
                {
                    // When the game is stale too, the installer is step 1 of 2 and the relaunched
                    // run syncs the game as step 2.
                    outcome.Steps = outcome.GamePending ? 2 : 1;
                    outcome.InstallerPath = await DownloadInstallerAsync(rel, progress, ct, outcome.Steps).ConfigureAwait(false);
                    outcome.Kind = UpdateKind.SelfUpdateReady;
                    outcome.NewVersion = rel.Version;
                    return outcome;
                }
                catch (UpdateException ex)
                {
                    // InstallerFileKind marks a problem with files in the update folder; anything
                    // else is treated as a download failure.
                    bool ours = ex.Kind == InstallerFileKind;
                    Log.Warn("autoactualización fallida" + (ours ? " (archivos de update\\, no la red)" : "") + ": " + ex.Message);
                    if (outcome.LauncherTooOld)
                    {
                        outcome.Kind = UpdateKind.Failed;
                        outcome.Message = ours ? ex.Message : I18n.T("native.launcher_download_failed", ("reason", ex.Message));
                        outcome.FailureKind = ours ? InstallerFileKind : "too_old";
                        outcome.DownloadFailed = !ours;
                        outcome.RequiredVersion = rel.MinVersion;
                        return outcome;
                    }
                    // file problems in the update folder are recorded on the outcome; a plain download failure is only logged and the game sync goes on
                    if (ours) outcome.SelfUpdateError = ex.Message;
                }
            }
            if (outcome.LauncherTooOld)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = Texts.UpdateRequired;
                outcome.FailureKind = "too_old";
                outcome.RequiredVersion = rel.MinVersion;
                return outcome;
            }

            // In a run that continues a launcher handoff, the game sync is shown as step 2 of 2.
            outcome.Steps = Continuing && outcome.GamePending ? 2 : 1;
            // Reported only after the launcher checks, so a too-old launcher is reported ahead of
            // a quality error.
            if (choiceError != null)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = choiceError.Message;
                outcome.FailureKind = choiceError.Kind;
                return outcome;
            }
            return await SyncGameAsync(choice.Game, choice.Fallback, outcome, progress, ct, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Verify every file of the chosen build and re-download the ones that do not match. A launcher below the
        /// server's minimum version is refused first.
        /// </summary>
        public async Task<UpdateOutcome> RepairAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            UpdateOutcome outcome = new UpdateOutcome { HasInstalledBuild = cache.IsComplete(cache.LoadCurrent()) };
            progress?.Report(new UpdateProgress { Phase = "manifest" });
            UpdateManifest m;
            try { m = await FetchManifestAsync(ct).ConfigureAwait(false); }
            catch (UpdateException ex)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = ex.Message;
                outcome.FailureKind = ex.Kind;
                return outcome;
            }

            LastManifest = m;
            LauncherRelease rel = m.Launcher;
            // A repair is refused outright for a launcher below the minimum; no self-update is
            // attempted here.
            if (rel != null && rel.MinVersion != null && VersionUtil.Compare(ownVersion, rel.MinVersion) < 0)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.LauncherTooOld = true;
                outcome.Message = Texts.UpdateRequired;
                outcome.FailureKind = "too_old";
                outcome.RequiredVersion = rel.MinVersion;
                return outcome;
            }

            TierChoice choice;
            try { choice = await ChooseAsync(m, Tier, false, ct).ConfigureAwait(false); }
            catch (UpdateException ex)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = ex.Message;
                outcome.FailureKind = ex.Kind;
                return outcome;
            }
            Note(outcome, choice);
            return await SyncGameAsync(choice.Game, choice.Fallback, outcome, progress, ct, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Switch to another quality and sync its build. Offline, a complete cached build of that quality is made
        /// current instead.
        /// </summary>
        public async Task<UpdateOutcome> SwitchTierAsync(string wanted, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            wanted = Tiers.OrStandard(wanted);
            UpdateOutcome outcome = new UpdateOutcome { HasInstalledBuild = cache.IsComplete(cache.LoadCurrent()), Tier = wanted };
            try
            {
                progress?.Report(new UpdateProgress { Phase = "manifest" });
                UpdateManifest m = await FetchManifestAsync(ct).ConfigureAwait(false);
                LastManifest = m;
                // retry is true, so an explicit switch ignores an earlier fallback and tries the
                // wanted build again.
                TierChoice c = await ChooseAsync(m, wanted, true, ct).ConfigureAwait(false);
                // An explicit switch fails rather than quietly landing on the standard build.
                if (c.Unavailable != null)
                {
                    outcome.Kind = UpdateKind.Failed;
                    outcome.FailureKind = "unavailable";
                    outcome.TierUnavailable = wanted;
                    outcome.Message = I18n.T("native.quality_unavailable", ("tier", Tiers.Name(wanted)));
                    return outcome;
                }
                Note(outcome, c);
                Log.Info("calidad: cambio a " + wanted + " (build " + GameCache.Short(c.Game.Build) + ")");
                // No fallback is passed for this sync, since the quality was chosen explicitly.
                return await SyncGameAsync(c.Game, null, outcome, progress, ct, false).ConfigureAwait(false);
            }
            catch (UpdateException ex)
            {
                // Only 'offline' tries the cache; server and unavailable errors are reported as
                // they are.
                if (ex.Kind == "offline" && SwitchFromCache(wanted, outcome)) return outcome;
                outcome.Kind = UpdateKind.Failed; outcome.Message = ex.Message; outcome.FailureKind = ex.Kind;
                return outcome;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Log.Info("calidad: el cambio a " + wanted + " se canceló");
                outcome.Kind = UpdateKind.Failed; outcome.FailureKind = "cancelled";
                outcome.Message = I18n.T("native.quality_cancelled");
                return outcome;
            }
        }

        /// <summary>
        /// The most recently installed complete cached build of one quality, among installed and pinned builds.
        /// </summary>
        public InstalledBuild CachedBuildOf(string tier)
        {
            tier = Tiers.OrStandard(tier);
            // Pinned builds count too. Builds with no files are skipped, and the newest complete
            // build by install time wins.
            return cache.Installed().Concat(cache.Pinned())
                .Where(b => b != null && b.Tier == tier && b.Files.Count > 0)
                .OrderByDescending(b => b.InstalledUtc)
                .FirstOrDefault(b => cache.IsComplete(b));
        }

        /// <summary>
        /// Offline switch: if the current build is already a complete build of the wanted quality it stays; otherwise a
        /// complete cached build of that quality is made current. Returns false when neither is possible.
        /// </summary>
        private bool SwitchFromCache(string wanted, UpdateOutcome outcome)
        {
            InstalledBuild current = cache.LoadCurrent();
            // A current build carrying a fallback does not count as the wanted quality.
            if (current != null && current.Tier == wanted && current.Fallback == null && cache.IsComplete(current))
            {
                outcome.Kind = UpdateKind.UpToDate;
            }
            else
            {
                InstalledBuild cachedBuild = CachedBuildOf(wanted);
                // Activate can refuse; then the switch reports the offline error instead.
                if (cachedBuild == null || !cache.Activate(cachedBuild, null)) return false;
                current = cachedBuild;
                outcome.Kind = UpdateKind.GameUpdated;
            }
            outcome.Build = current.Build;
            outcome.GameVersion = current.Version;
            outcome.Tier = wanted;
            outcome.HasInstalledBuild = true;
            Log.Info("calidad: sin respuesta del servidor; " + wanted + " sale de la caché (build " + GameCache.Short(current.Build) + ")");
            return true;
        }

        /// <summary>
        /// The quality is unusable now: sync to the standard build and record why as a fallback. If the server cannot be
        /// reached, a complete cached standard build is made current instead.
        /// </summary>
        public async Task<UpdateOutcome> FallBackAsync(InstalledBuild failed, string reason, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // The reason is reduced to a short code, and a null failed build records 'standard'
            // with no build.
            TierFallback fb = new TierFallback { Tier = Tiers.OrStandard(failed?.Tier), Build = failed?.Build, Reason = Tiers.FallbackReason(reason) };
            UpdateOutcome outcome = new UpdateOutcome { HasInstalledBuild = cache.IsComplete(cache.LoadCurrent()), TierFallback = fb };
            UpdateManifest m;
            try
            {
                progress?.Report(new UpdateProgress { Phase = "manifest" });
                m = await FetchManifestAsync(ct).ConfigureAwait(false);
            }
            catch (UpdateException ex)
            {
                // A cached standard build is still a way in without the server.
                InstalledBuild cachedStandard = CachedBuildOf("standard");
                // The fallback record is kept on the cached standard build too, so ChooseAsync
                // keeps the player on standard afterwards.
                if (cachedStandard != null && cache.Activate(cachedStandard, fb))
                {
                    outcome.Kind = UpdateKind.GameUpdated;
                    outcome.Build = cachedStandard.Build;
                    outcome.GameVersion = cachedStandard.Version;
                    outcome.HasInstalledBuild = true;
                    Log.Info("calidad: sin respuesta del servidor; vuelve la build Estándar " + GameCache.Short(cachedStandard.Build) + " de la caché");
                    return outcome;
                }
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = ex.Message;
                outcome.FailureKind = ex.Kind;
                return outcome;
            }

            LastManifest = m;
            // Always the standard build, whatever quality was failing.
            return await SyncGameAsync(m.Game, fb, outcome, progress, ct, false).ConfigureAwait(false);
        }

        private async Task<UpdateOutcome> SyncGameAsync(GameBuild game, TierFallback fallback, UpdateOutcome outcome, IProgress<UpdateProgress> progress, CancellationToken ct, bool repair)
        {
            Uri baseUrl = ResolveUrl(game.Base ?? "/play/", true);
            outcome.Tier = Tiers.OrStandard(game.Tier);
            try
            {
                if (repair)
                {
                    // Verification hashes every file, so it runs off the calling thread. The bad
                    // files are then re-fetched by the sync below.
                    VerifyResult v = await Task.Run(() => cache.Verify(game, new SyncReporter(progress), ct), ct).ConfigureAwait(false);
                    outcome.Checked = v.Checked;
                    outcome.Repaired = v.Bad.Count;
                    Log.Info(v.Bad.Count > 0
                        ? "reparar: " + v.Bad.Count + " de " + v.Checked + " archivos se descargan otra vez (" + string.Join(", ", v.Bad.Take(5)) + ")"
                        : "reparar: los " + v.Checked + " archivos están bien");
                }

                // The game sync is step 2 of 2 only after a launcher step; a repair and a
                // single-step run show no step (0 of 0).
                int step = !repair && outcome.Steps == 2 ? 2 : 0;
                SyncResult r = await cache.SyncAsync(game, baseUrl, fetcher, new SyncReporter(progress, step, step == 2 ? 2 : 0), ct, fallback).ConfigureAwait(false);
                outcome.Kind = r.Changed ? UpdateKind.GameUpdated : UpdateKind.UpToDate;
                outcome.Build = r.Build;
                outcome.GameVersion = r.Version;
                outcome.HasInstalledBuild = true;
                progress?.Report(new UpdateProgress { Phase = "done", Done = 1, Total = 1, Step = step, Steps = step == 2 ? 2 : 0 });
                return outcome;
            }
            catch (UpdateException ex)
            {
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = ex.Message;
                outcome.FailureKind = ex.Kind;
                return outcome;
            }
            catch (IOException ex)
            {
                Log.Error("actualización del juego", ex);
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = I18n.T("native.disk_save", ("reason", ex.Message));
                outcome.FailureKind = "disk";
                return outcome;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error("actualización del juego", ex);
                outcome.Kind = UpdateKind.Failed;
                outcome.Message = I18n.T("native.disk_denied");
                outcome.FailureKind = "disk";
                return outcome;
            }
        }

        /// <summary>Check-only: tells the app whether an update exists without modifying anything.</summary>
        public async Task<UpdateCheck> CheckAsync(CancellationToken ct)
        {
            UpdateManifest m;
            try { m = await FetchManifestAsync(ct).ConfigureAwait(false); }
            catch (UpdateException ex) { return new UpdateCheck { Ok = false, FailureKind = ex.Kind, Message = ex.Message }; }

            LastManifest = m;
            TierChoice choice;
            try { choice = await ChooseAsync(m, Tier, false, ct).ConfigureAwait(false); }
            catch (UpdateException ex) { return new UpdateCheck { Ok = false, FailureKind = ex.Kind, Message = ex.Message }; }
            GameBuild game = choice.Game;
            UpdateCheck c = new UpdateCheck
            {
                Ok = true, Build = game?.Build, GameVersion = game?.Version, Tier = Tiers.OrStandard(game?.Tier),
                TierUnavailable = choice.Unavailable, TierFallback = choice.Fallback
            };

            LauncherRelease rel = m.Launcher;
            if (rel != null && rel.MinVersion != null && VersionUtil.Compare(ownVersion, rel.MinVersion) < 0) c.LauncherTooOld = true;
            // IsNewer accepts a null release, so a manifest with no launcher entry reports no
            // launcher update.
            if (IsNewer(rel, ownVersion))
            {
                c.LauncherUpdate = true;
                c.LauncherVersion = rel.Version;
            }

            InstalledBuild current = cache.LoadCurrent();
            // The same test as GameOutOfDate, plus an estimate of what would be downloaded.
            if (game != null && (current == null || !string.Equals(current.Build, game.Build, StringComparison.Ordinal) || !cache.IsComplete(current)))
            {
                c.GameUpdate = true;
                // Download figures are left at 0 when the cache cannot be read; the update itself
                // is still reported.
                try { List<GameFile> missing = cache.Missing(game); c.DownloadFiles = missing.Count; c.DownloadBytes = missing.Sum(f => f.Size); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Warn("no se pudo revisar la caché: " + ex.Message); }
            }
            return c;
        }

        /// <summary>
        /// Whether the manifest's launcher release is newer than the running launcher's version.
        /// </summary>
        public static bool IsNewer(LauncherRelease rel, string own)
        {
            // A missing release or version is never newer.
            return rel != null && rel.Version != null && VersionUtil.Compare(rel.Version, own) > 0;
        }

        /// <summary>
        /// Download the launcher installer named in the manifest. Size and SHA-256 come from the manifest and are checked
        /// after the download, so a damaged file never reaches the installer step. Every other file in the update folder
        /// is removed first, and a verified copy of this build already there is reused.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(LauncherRelease rel, IProgress<UpdateProgress> progress, CancellationToken ct, int steps = 1)
        {
            // Step 1 of 2 when a game sync follows in the next run; otherwise no step is shown.
            int step = steps == 2 ? 1 : 0;
            int of = steps == 2 ? 2 : 0;
            // Without a size and hash there is nothing to check against, so refuse rather than run unverified.
            if (rel.Size <= 0 || !Hashing.IsSha256Hex(rel.Sha256)) throw new UpdateException(I18n.T("native.installer_no_hash"));

            Uri fileUrl = ResolveUrl(rel.Url, false);
            // The file name comes from the unescaped URL path: ".../Setup%201.2.exe" gives "Setup
            // 1.2.exe". Non-.exe or invalid names get a fixed name built from the version.
            string name = Path.GetFileName(Uri.UnescapeDataString(fileUrl.AbsolutePath));
            if (string.IsNullOrEmpty(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                name = "BuddyRushAdventure-Setup-" + rel.Version + ".exe";

            string final = Path.Combine(updateDir, name);
            string part = final + ".part";
            try
            {
                Directory.CreateDirectory(updateDir);
                // Everything but this build's file and its .part is removed; files that are locked
                // or already gone are left as they are.
                foreach (string old in Directory.GetFiles(updateDir))
                {
                    if (!string.Equals(old, final, StringComparison.OrdinalIgnoreCase) && !string.Equals(old, part, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(old); }
                        catch (IOException) { /* in use or already gone */ }
                        catch (UnauthorizedAccessException) { }
                    }
                }

                if (IsInstaller(final, rel))
                {
                    return final; // a verified copy of this very build is already here
                }
                // A file under the final name that failed the check is removed before downloading.
                // If it cannot be removed yet, the rename step tries again.
                TryDeleteStale(final); // an unverified file is never reused

                long done = 0;
                progress?.Report(new UpdateProgress { Phase = "launcher", Total = rel.Size, Version = rel.Version, Step = step, Steps = of });
                // The download goes to .part, so the final name only ever holds a file that passed
                // both checks.
                await fetcher.FetchAsync(fileUrl, part, rel.Size, n =>
                {
                    done += n;
                    progress?.Report(new UpdateProgress { Phase = "launcher", Done = done, Total = rel.Size, Version = rel.Version, Step = step, Steps = of });
                }, ct).ConfigureAwait(false);

                FileInfo got = new FileInfo(part);
                // Length is checked before hashing, so a short download fails without reading the
                // whole file.
                if (!got.Exists || got.Length != rel.Size)
                {
                    if (got.Exists) File.Delete(part);
                    throw new UpdateException(I18n.T("native.installer_incomplete"));
                }
                if (!Hashing.FixedTimeEquals(Hashing.Sha256File(part), rel.Sha256))
                {
                    File.Delete(part);
                    throw new UpdateException(I18n.T("native.installer_damaged"));
                }

                await RenameInstallerAsync(part, final, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Error("autoactualización: no se pudo preparar el instalador " + final + " (descarga " + part + ")", ex);
                throw new UpdateException(I18n.T("native.update_prepare"), InstallerFileKind, ex);
            }

            Log.Info("instalador " + name + " descargado y verificado");
            return final;
        }

        private async Task RenameInstallerAsync(string part, string final, CancellationToken ct)
        {
            // At least one attempt even if RenameAttempts is set to 0 or less.
            int attempts = Math.Max(1, RenameAttempts);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(final)) File.Delete(final); // an existing copy was not a verified build
                    File.Move(part, final);
                    if (attempt > 1) Log.Info("autoactualización: " + final + " quedó listo en el intento " + attempt + " de " + attempts);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < attempts)
                {
                    Log.Warn("autoactualización: no se pudo renombrar " + part + " a " + final
                        + " (intento " + attempt + " de " + attempts + "): " + ex.GetType().FullName + ": " + ex.Message);
                }
                // The waits grow linearly: with the defaults, 200, 400, 600 and 800 ms between
                // five attempts, 2 s in all. Cancellation during a wait throws.
                if (RenameDelay > TimeSpan.Zero) await Task.Delay(TimeSpan.FromTicks(RenameDelay.Ticks * attempt), ct).ConfigureAwait(false);
            }
        }

        private static bool IsInstaller(string path, LauncherRelease rel)
        {
            try
            {
                // A copy counts as this build only if both size and hash match the release.
                return File.Exists(path) && new FileInfo(path).Length == rel.Size && Hashing.FixedTimeEquals(Hashing.Sha256File(path), rel.Sha256);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("autoactualización: no se pudo leer " + path + " (" + ex.Message + "); se descarga otra vez");
                return false;
            }
        }

        private static void TryDeleteStale(string path)
        {
            // A file that is still locked is left in place; RenameInstallerAsync deletes it again
            // before moving.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("autoactualización: la copia vieja " + path + " no se pudo borrar todavía (" + ex.Message + ")");
            }
        }

        /// <summary>Resolves a manifest path or a full URL against the server, refusing anything that is not this host (or at least https).</summary>
        public Uri ResolveUrl(string url, bool folder)
        {
            // Relative paths resolve against the server: "/files/x.exe" becomes a path on the
            // server's own host.
            if (string.IsNullOrEmpty(url)) throw new UpdateException(I18n.T("native.manifest_no_url"));
            Uri resolved;
            if (!Uri.TryCreate(api.Server, url, out resolved)) throw new UpdateException(I18n.T("native.manifest_bad_url"));
            if (Uri.Compare(resolved, api.Server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0 && resolved.Scheme != Uri.UriSchemeHttps)
                throw new UpdateException(I18n.T("native.manifest_insecure"));
            if (folder && !resolved.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
                resolved = new Uri(resolved.GetLeftPart(UriPartial.Path) + "/");
            return resolved;
        }

        /// <summary>Start info for running the downloaded installer silently, with a relaunch afterward.</summary>
        public static ProcessStartInfo InstallerStartInfo(string installerPath, int steps = 1)
        {
            return new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /relaunch=1 /steps=" + (steps == 2 ? 2 : 1) + " /LANG=" + Languages.Get(I18n.Language).Setup,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installerPath)
            };
        }

        /// <summary>Forwards sync progress to the caller's progress, tagged with the step of a one- or two-step run.</summary>
        private sealed class SyncReporter : IProgress<SyncProgress>
        {
            private readonly IProgress<UpdateProgress> outer;
            private readonly int step;
            private readonly int steps;
            public SyncReporter(IProgress<UpdateProgress> outer, int step = 0, int steps = 0) { this.outer = outer; this.step = step; this.steps = steps; }
            public void Report(SyncProgress p)
            {
                // The cache's "download" phase is shown as "game"; the other phases pass through
                // by name.
                outer?.Report(new UpdateProgress { Phase = p.Phase == "download" ? "game" : p.Phase, Done = p.BytesDone, Total = p.BytesTotal, FileIndex = p.FileIndex, FileCount = p.FileCount, Step = step, Steps = steps });
            }
        }
    }
}
