/*
 * Plain data carriers that the updater, the cache and the window fill in and read: the outcome of
 * an update, repair or tier switch, progress reports, a dry-run check, cache sync and verify
 * results, rows for the quality menu, and an internal tier choice. None of the types holds logic.
 * MainForm turns them into dictionaries for the page by reflecting over their public properties,
 * so each property name becomes a key the page reads, and renaming one changes what the page
 * receives. TierFallback values are expanded the same way, one level down.
 */
using System.Collections.Generic;

namespace MiroRel.Core
{
    /// <summary>
    /// MainForm starts the installer and closes on SelfUpdateReady, except in smoke runs. A Failed
    /// outcome keeps a tier switch from being saved and makes a smoke run report failure.
    /// </summary>
    public enum UpdateKind { UpToDate, GameUpdated, SelfUpdateReady, Failed }

    /// <summary>Cómo terminó una actualización, una reparación o un cambio de calidad.</summary>
    public sealed class UpdateOutcome
    {
        public UpdateKind Kind { get; set; }
        public string Message { get; set; }
        /// <summary>"offline", "server", "unavailable", "update_file", "too_old", "disk" o "cancelled".</summary>
        public string FailureKind { get; set; }
        /// <summary>
        /// After a switch, MainForm compares this with the requested tier. Only a non-failed
        /// outcome whose Tier equals the request is saved as the chosen quality.
        /// </summary>
        public string Tier { get; set; }
        public string TierUnavailable { get; set; }
        /// <summary>
        /// MainForm keeps this after a game failure and sends it under fallback in every init
        /// reply.
        /// </summary>
        public TierFallback TierFallback { get; set; }
        public string SkippedVersion { get; set; }
        public string RequiredVersion { get; set; }
        /// <summary>
        /// With NewVersion and Steps, this is what MainForm uses to write update.json and start the
        /// installer.
        /// </summary>
        public string InstallerPath { get; set; }
        public string NewVersion { get; set; }
        public string SelfUpdateError { get; set; }
        public string Build { get; set; }
        public string GameVersion { get; set; }
        public bool HasInstalledBuild { get; set; }
        public bool GamePending { get; set; }
        /// <summary>
        /// While the last outcome has this set, MainForm refuses to play and returns Message with
        /// error too_old.
        /// </summary>
        public bool LauncherTooOld { get; set; }
        public bool DownloadFailed { get; set; }
        /// <summary>
        /// Written into update.json and passed to the installer's start info when a launcher update
        /// is installed.
        /// </summary>
        public int Steps { get; set; }
        public int Checked { get; set; }
        public int Repaired { get; set; }
    }

    /// <summary>Progreso para la ventana: Phase es "manifest", "launcher", "game", "verify", "switch", "repair" o "done".</summary>
    public sealed class UpdateProgress
    {
        /// <summary>
        /// MainForm posts each report to the page as an event named progress, with these property
        /// names as keys.
        /// </summary>
        public string Phase { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public string Version { get; set; }
        public int Step { get; set; }
        public int Steps { get; set; }
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
    }

    /// <summary>Lo que haría una actualización, sin hacerla.</summary>
    public sealed class UpdateCheck
    {
        public bool Ok { get; set; }
        public bool LauncherTooOld { get; set; }
        public bool LauncherUpdate { get; set; }
        public bool GameUpdate { get; set; }
        public string FailureKind { get; set; }
        public string Message { get; set; }
        public string Build { get; set; }
        public string GameVersion { get; set; }
        public string Tier { get; set; }
        public string TierUnavailable { get; set; }
        public string LauncherVersion { get; set; }
        public TierFallback TierFallback { get; set; }
        public int DownloadFiles { get; set; }
        public long DownloadBytes { get; set; }
    }

    /// <summary>Progreso de la caché: Phase es "download", "verify", "switch" o "repair".</summary>
    public sealed class SyncProgress
    {
        public string Phase { get; set; }
        public string CurrentFile { get; set; }
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
    }

    public sealed class SyncResult
    {
        public bool Changed { get; set; }
        public string Build { get; set; }
        public string Version { get; set; }
        public int Downloaded { get; set; }
        public long BytesDownloaded { get; set; }
    }

    public sealed class VerifyResult
    {
        /// <summary>
        /// Starts empty and has no setter, so callers add entries to this list instead of replacing
        /// it.
        /// </summary>
        public List<string> Bad { get; } = new List<string>();
        public int Checked { get; set; }
    }

    /// <summary>Una fila del menú de calidad.</summary>
    public sealed class TierStatus
    {
        /// <summary>
        /// Compared with the updater's current tier to mark the chosen row.
        /// </summary>
        public string Id { get; set; }
        public bool Available { get; set; }
        public bool Known { get; set; }
        public bool Installed { get; set; }
        public long Total { get; set; }
        /// <summary>
        /// MainForm formats this as a size only when it is above zero and sends null otherwise;
        /// Total is always formatted.
        /// </summary>
        public long Missing { get; set; }
    }

    /// <summary>La build que toca según la calidad pedida.</summary>
    internal sealed class TierChoice
    {
        public GameBuild Game { get; set; }
        public string Unavailable { get; set; }
        public TierFallback Fallback { get; set; }
    }
}
