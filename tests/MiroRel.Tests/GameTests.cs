using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiroRel.Core;
using Xunit;

namespace MiroRel.Tests
{
    public class GameTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own server and
        /// directory.
        /// </summary>
        private readonly FakeServer server = new FakeServer();
        private readonly string data = FakeServer.Dir();
        private readonly GameCache cache;
        private readonly Updater updater;

        public GameTests()
        {
            cache = new GameCache(Path.Combine(data, "game"));
            var api = server.Client();
            updater = new Updater(api, new HttpFileFetcher(api.UserAgent, server), cache, Path.Combine(data, "update"), "1.0.4");
        }

        private static byte[] Gzip(string text)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) { byte[] b = Encoding.UTF8.GetBytes(text); gz.Write(b, 0, b.Length); }
            return ms.ToArray();
        }

        private static string Sha(byte[] b) => Hashing.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(b));

        /// <summary>Publishes a build: its files under base, its manifest at manifestPath.</summary>
        private string Publish(string build, string baseUrl, string manifestPath, Dictionary<string, byte[]> files, object launcher = null, object tiers = null)
        {
            // Each manifest entry gives path, size and SHA-256. The files are served at baseUrl
            // plus path, and launcher and tiers stay null unless given.
            var list = files.Select(kv => (object)new Dictionary<string, object> { ["path"] = kv.Key, ["size"] = (long)kv.Value.Length, ["sha256"] = Sha(kv.Value) }).ToList();
            foreach (var kv in files) server.Files[baseUrl + kv.Key] = kv.Value;
            server.Files[manifestPath] = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            { ["build"] = build, ["base"] = baseUrl, ["version"] = "2.0", ["files"] = list, ["launcher"] = launcher, ["tiers"] = tiers }));
            return build;
        }

        private Dictionary<string, byte[]> Game(string index) => new Dictionary<string, byte[]>
        {
            ["index.html"] = Encoding.UTF8.GetBytes(index),
            ["Build/game.data.gz"] = Gzip("datos del juego"),
            ["Build/game.unityweb"] = Gzip("código"),
        };

        /// <summary>
        /// Counts only game-file downloads. Manifests under /launcher/ are not included.
        /// </summary>
        private int Downloads() => server.Requests.Count(r => r.StartsWith("GET /play/"));

        [Fact]
        public async Task InstallThenUpdateReusesUnchangedObjects()
        {
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"));
            var first = await updater.RunAsync(null, CancellationToken.None);
            Assert.Equal(UpdateKind.GameUpdated, first.Kind);
            Assert.Equal(3, Downloads());
            Assert.True(cache.IsComplete(cache.LoadCurrent()));

            // Same build again: nothing is downloaded.
            Assert.Equal(UpdateKind.UpToDate, (await updater.RunAsync(null, CancellationToken.None)).Kind);

            Publish("b2", "/play/", "/launcher/manifest.json", Game("v2"));
            var progress = new List<UpdateProgress>();
            var second = await updater.RunAsync(new SyncProgressList(progress), CancellationToken.None);
            Assert.Equal(UpdateKind.GameUpdated, second.Kind);
            Assert.Equal("b2", cache.LoadCurrent().Build);
            Assert.Equal("b1", cache.LoadPrevious().Build);
            // The two Build files are compressed from the same text, so their hashes match b1's
            // and they are reused. Only index.html is fetched, giving 3 + 1 = 4.
            Assert.Equal(4, Downloads());
            Assert.Contains(progress, p => p.Phase == "game" && p.FileCount == 1);
        }

        [Fact]
        public async Task RepairFetchesDamagedFilesAgain()
        {
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"));
            await updater.RunAsync(null, CancellationToken.None);
            GameFile index = cache.LoadCurrent().Files["index.html"];
            // Objects are stored by hash, so overwriting one damages the file without changing the
            // manifest.
            File.WriteAllText(cache.ObjectPath(index.Sha256), "v9");

            var outcome = await updater.RepairAsync(null, CancellationToken.None);
            // All three files are checked, and only the damaged one is fetched again.
            Assert.Equal(3, outcome.Checked);
            Assert.Equal(1, outcome.Repaired);
            Assert.Equal("v1", File.ReadAllText(cache.ObjectPath(index.Sha256)));
        }

        [Fact]
        public async Task QualitySwitchDownloadsThenWorksOfflineFromTheCache()
        {
            string hd = Publish("h1", "/play/hd/", "/launcher/manifest-hd.json", Game("hd"));
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"), tiers: new Dictionary<string, object>
            { ["hd"] = new Dictionary<string, object> { ["manifest"] = "/launcher/manifest-hd.json", ["build"] = hd, ["bytes"] = 100L } });
            await updater.RunAsync(null, CancellationToken.None);

            var toHd = await updater.SwitchTierAsync("hd", null, CancellationToken.None);
            Assert.Equal(UpdateKind.GameUpdated, toHd.Kind);
            Assert.Equal("hd", cache.LoadCurrent().Tier);
            Assert.True(updater.TierStatuses().Single(t => t.Id == "hd").Installed);

            var ultra = await updater.SwitchTierAsync("ultra", null, CancellationToken.None);
            Assert.Equal("unavailable", ultra.FailureKind);

            server.Down = true;
            // Standard works with the server down because b1's objects are still cached. A normal
            // run then reports "offline".
            var back = await updater.SwitchTierAsync("standard", null, CancellationToken.None);
            Assert.Equal(UpdateKind.GameUpdated, back.Kind);
            Assert.Equal("b1", cache.LoadCurrent().Build);
            Assert.Equal("offline", (await updater.RunAsync(null, CancellationToken.None)).FailureKind);
        }

        [Fact]
        public async Task DamagedDownloadFailsAndNamesTheFile()
        {
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"));
            // The served bytes no longer match the manifest hash. The run must fail, name the file
            // and leave nothing current.
            server.Files["/play/index.html"] = Encoding.UTF8.GetBytes("v2");
            var outcome = await updater.RunAsync(null, CancellationToken.None);
            Assert.Equal(UpdateKind.Failed, outcome.Kind);
            Assert.Equal(I18n.T("native.file_damaged", ("path", "index.html")), outcome.Message);
            Assert.Null(cache.LoadCurrent());
        }

        [Fact]
        public async Task NewerLauncherDownloadsAVerifiedInstaller()
        {
            byte[] setup = Encoding.UTF8.GetBytes("instalador");
            server.Files["/launcher/Setup-1.0.5.exe"] = setup;
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"), launcher: new Dictionary<string, object>
            { ["version"] = "1.0.5", ["min_version"] = "1.0.0", ["url"] = "/launcher/Setup-1.0.5.exe", ["size"] = (long)setup.Length, ["sha256"] = Sha(setup) });

            var outcome = await updater.RunAsync(null, CancellationToken.None);
            Assert.Equal(UpdateKind.SelfUpdateReady, outcome.Kind);
            Assert.Equal(2, outcome.Steps);
            Assert.Equal(setup, File.ReadAllBytes(outcome.InstallerPath));

            // With 1.0.5 skipped, the same run installs the game instead.
            updater.SkipVersion = "1.0.5";
            Assert.Equal(UpdateKind.GameUpdated, (await updater.RunAsync(null, CancellationToken.None)).Kind);
        }

        [Fact]
        public async Task CachedGzipIsServedDecompressed()
        {
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"));
            await updater.RunAsync(null, CancellationToken.None);
            var files = new GameFileServer(cache, cache.LoadCurrent(), new GameUrlPolicy(FakeServer.Root));

            foreach (var (path, text) in new[] { ("Build/game.data.gz", "datos del juego"), ("Build/game.unityweb", "código") })
            {
                CachedResponse r = files.TryServe("GET", GameCache.FileUrl(new System.Uri(FakeServer.Root, "/play/"), path).ToString());
                using (var reader = new StreamReader(r.Body)) Assert.Equal(text, reader.ReadToEnd());
                // Both .gz and .unityweb files are served decompressed.
                Assert.True(r.Decompressed);
            }
            // Null means the request is not served from the cache: other methods and unknown
            // paths.
            Assert.Null(files.TryServe("POST", "http://127.0.0.1:5099/play/index.html"));
            Assert.Null(files.TryServe("GET", "http://127.0.0.1:5099/play/missing.js"));
        }

        [Fact]
        public async Task FailedHighQualityFallsBackToStandardUntilChosenAgain()
        {
            string ultra = Publish("u1", "/play/ultra/", "/launcher/manifest-ultra.json", Game("ultra"));
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"), tiers: new Dictionary<string, object>
            { ["ultra"] = new Dictionary<string, object> { ["manifest"] = "/launcher/manifest-ultra.json", ["build"] = ultra } });
            updater.Tier = "ultra";
            Assert.Equal("ultra", (await updater.RunAsync(null, CancellationToken.None)).Tier);

            // The recorded reason is "error", not the text passed in.
            var back = await updater.FallBackAsync(cache.LoadCurrent(), "WebGL Memory!", null, CancellationToken.None);
            Assert.Equal(UpdateKind.GameUpdated, back.Kind);
            Assert.Equal(("standard", "ultra", "error"), (cache.LoadCurrent().Tier, cache.LoadCurrent().Fallback.Tier, cache.LoadCurrent().Fallback.Reason));

            // Later runs stay on standard while still reporting the fallback build u1. Choosing
            // ultra explicitly ends that.
            var again = await updater.RunAsync(null, CancellationToken.None);
            Assert.Equal(("standard", "u1"), (again.Tier, again.TierFallback.Build));
            Assert.NotNull((await updater.CheckAsync(CancellationToken.None)).TierFallback);
            Assert.Equal("ultra", (await updater.SwitchTierAsync("ultra", null, CancellationToken.None)).Tier);
        }

        [Fact]
        public async Task TooOldLauncherCannotUpdateAndCheckSaysWhatWouldDownload()
        {
            // 1.0.5 is above this launcher's 1.0.4. The check still counts the 3 files it would
            // fetch, but run and repair both refuse and install nothing.
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"), launcher: new Dictionary<string, object> { ["min_version"] = "1.0.5" });
            var check = await updater.CheckAsync(CancellationToken.None);
            Assert.True(check.GameUpdate && check.LauncherTooOld);
            Assert.Equal(3, check.DownloadFiles);
            var run = await updater.RunAsync(null, CancellationToken.None);
            Assert.Equal(("too_old", "1.0.5"), (run.FailureKind, run.RequiredVersion));
            Assert.Equal("too_old", (await updater.RepairAsync(null, CancellationToken.None)).FailureKind);
            Assert.Null(cache.LoadCurrent());
        }

        [Fact]
        public async Task ClearingTheCacheFreesItsBytes()
        {
            Publish("b1", "/play/", "/launcher/manifest.json", Game("v1"));
            await updater.RunAsync(null, CancellationToken.None);
            long size = cache.SizeOnDisk();
            Assert.True(size > 0);
            // Clear returns the bytes it freed, equal to the size measured before.
            Assert.Equal(size, cache.Clear());
            Assert.Null(cache.LoadCurrent());
            Assert.False(updater.TierStatuses().Single(t => t.Id == "standard").Installed);
        }

        /// <summary>
        /// Progress&lt;T&gt; delivers reports through a synchronization context or the thread pool,
        /// possibly after the await returns. This list records each report at once.
        /// </summary>
        private sealed class SyncProgressList : System.IProgress<UpdateProgress>
        {
            private readonly List<UpdateProgress> list;
            public SyncProgressList(List<UpdateProgress> list) { this.list = list; }
            public void Report(UpdateProgress p) { lock (list) list.Add(p); }
        }
    }
}
