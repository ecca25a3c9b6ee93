using System;
using System.Collections.Generic;
using System.IO;
using MiroRel.Core;
using Xunit;

namespace MiroRel.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Sixty-four lowercase hex characters, the shape a SHA-256 hash must have.
        /// </summary>
        private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Each case breaks one rule: not an object, no build, no files, a path leaving the root, a
        /// negative size, or a hash of the wrong length.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("[1,2]")]
        [InlineData("{\"files\":[{\"path\":\"a\",\"size\":1,\"sha256\":\"" + Sha + "\"}]}")]
        [InlineData("{\"build\":\"b\",\"files\":[]}")]
        [InlineData("{\"build\":\"b\",\"files\":[{\"path\":\"../a\",\"size\":1,\"sha256\":\"" + Sha + "\"}]}")]
        [InlineData("{\"build\":\"b\",\"files\":[{\"path\":\"a\",\"size\":-1,\"sha256\":\"" + Sha + "\"}]}")]
        [InlineData("{\"build\":\"b\",\"files\":[{\"path\":\"a\",\"size\":1,\"sha256\":\"abc\"}]}")]
        public void BadManifestsAreRefused(string body)
        {
            Assert.Throws<FormatException>(() => UpdateManifest.Parse(body));
        }

        [Fact]
        public void TierManifestBuildsCarryTheirTier()
        {
            // The hash is uppercase on purpose. The HD tier key is mixed case, while standard and
            // the unknown 8k must not be kept as tiers.
            string body = "{\"build\":\"b\",\"files\":[{\"path\":\"a/b.js\",\"size\":1,\"sha256\":\"" + Sha.ToUpperInvariant() + "\"}],"
                + "\"tiers\":{\"HD\":{\"manifest\":\"m.json\",\"build\":\"h\",\"bytes\":5},\"standard\":{},\"8k\":{}}}";
            var std = UpdateManifest.Parse(body);
            Assert.Null(std.Game.Tier);
            Assert.Equal(new[] { "hd" }, std.Tiers.Keys);
            Assert.Equal(Sha, std.Game.Files[0].Sha256);
            // A tier passed to Parse is stamped on the game build. Without one, Tier stays null.
            Assert.Equal("ultra", UpdateManifest.Parse(body, "ultra").Game.Tier);
        }

        /// <summary>
        /// Parts compare as numbers, so 10 beats 4. Missing parts count as zero, and null sorts
        /// below any version.
        /// </summary>
        [Theory]
        [InlineData("1.0.4", "1.0.4", 0)]
        [InlineData("1.0.4", "1.0.10", -1)]
        [InlineData("1.1", "1.0.9", 1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData(null, "1.0.0", -1)]
        [InlineData("1.0.0", null, 1)]
        public void VersionsCompareByNumber(string a, string b, int sign)
        {
            Assert.Equal(sign, Math.Sign(VersionUtil.Compare(a, b)));
        }

        [Fact]
        public void TiersAreCanonical()
        {
            // Tiers are trimmed and lowercased. OrStandard turns unknown names into standard,
            // while Normalize gives null for them.
            Assert.Equal("hd", Tiers.OrStandard(" HD "));
            Assert.Equal("standard", Tiers.OrStandard("8k"));
            Assert.Null(Tiers.Normalize("8k"));
            Assert.True(Tiers.IsStandard(null));
            Assert.False(Tiers.IsStandard("ultra"));
            // Unknown fallback reasons collapse to "error", so arbitrary text is never passed
            // through.
            Assert.Equal("error", Tiers.FallbackReason("<script>"));
        }

        [Fact]
        public void JsonNumbersStringsAndScriptSafety()
        {
            // Whole numbers parse as long and fractions as double. Long also reads 1e3 as 1000,
            // and a non-number yields the default.
            var o = Json.ParseObject("{\"n\":12,\"d\":1.5,\"big\":1e3,\"s\":\"a\\u00e9\\n\\\"\",\"b\":true,\"z\":null,\"l\":[1,{}]}");
            Assert.Equal(12L, o["n"]);
            Assert.Equal(1.5, o["d"]);
            Assert.Equal(1000L, JsonExt.Long(o, "big", 0));
            Assert.Equal(-1L, JsonExt.Long(o, "s", -1));
            Assert.Equal("aé\n\"", JsonExt.Str(o, "s"));
            Assert.Equal("x", JsonExt.Str(o, "z", "x"));
            Assert.True(JsonExt.Bool(o, "b", false));
            Assert.Equal(2, JsonExt.Arr(o, "l").Count);
            // The typed getters return null or the default for a wrong type instead of throwing.
            Assert.Null(JsonExt.Obj(o, "s"));
            Assert.Null(Json.TryParseObject(null));
            // Trailing text or a misspelt literal makes TryParseObject return null.
            Assert.Null(Json.TryParseObject("{\"a\":1} x"));
            Assert.Null(Json.TryParseObject("{\"a\":tru}"));

            // Serialized strings must be safe inside a script element, with no raw < or U+2028,
            // yet still read back unchanged.
            string js = Json.Serialize("</script>\u2028&");
            Assert.DoesNotContain("<", js);
            Assert.DoesNotContain("\u2028", js);
            Assert.Equal("</script>\u2028&", JsonExt.Str(Json.ParseObject("{\"v\":" + js + "}"), "v"));
            Assert.Equal("{\"a\":[1,\"x\",null,false]}", Json.Serialize(new Dictionary<string, object> { ["a"] = new List<object> { 1, "x", null, false } }));
        }

        [Fact]
        public void TextsFallBackToEnglishThenTheKey()
        {
            string dir = FakeServer.Dir();
            File.WriteAllText(Path.Combine(dir, "es.json"), "{\"a\":\"hola {name}\"}");
            File.WriteAllText(Path.Combine(dir, "en.json"), "{\"a\":\"hi\",\"b\":\"bye\"}");
            // A file that fails to parse is skipped, so fr is not listed as available.
            File.WriteAllText(Path.Combine(dir, "fr.json"), "{oops");
            I18n.Load(dir);
            I18n.Use("es");
            Assert.Equal(new[] { "es", "en" }, I18n.Available);
            Assert.Equal("hola Ana", I18n.T("a", ("name", "Ana")));
            // A key missing in es falls back to en. A key missing everywhere comes back as itself.
            Assert.Equal("bye", I18n.T("b"));
            Assert.Equal("c", I18n.T("c"));
            Assert.Equal("bye", I18n.Texts()["b"]);
            // An unknown language falls back to en.
            I18n.Use("xx");
            Assert.Equal("en", I18n.Language);
            // I18n is static, so the shared test texts are restored for other tests.
            FakeServer.UseTexts();
        }

        [Fact]
        public void GameUrlsMapBackToManifestPaths()
        {
            var policy = new GameUrlPolicy(new Uri("http://127.0.0.1:5099/"));
            // FileUrl escapes the space, and TryGetPlayPath must undo that to recover the manifest
            // path.
            Assert.True(policy.TryGetPlayPath(GameCache.FileUrl(new Uri("http://127.0.0.1:5099/play/hd/"), "Build/a b.js").ToString(), out string rel));
            Assert.Equal("Build/a b.js", rel);
            // Another port, or a path outside /play, is refused.
            Assert.False(policy.TryGetPlayPath("http://127.0.0.1:5100/play/a.js", out _));
            Assert.False(policy.TryGetPlayPath("http://127.0.0.1:5099/api/a.js", out _));
            Assert.Equal("launcher-site.example", GameUrlPolicy.SiblingHost(new Uri(LauncherConfig.DefaultServer), ""));
            Assert.Equal(new Uri("http://127.0.0.1:5099/"), LauncherConfig.SiteFor(new Uri("http://127.0.0.1:5099/")));

            // A compressed suffix yields the inner file's type plus the content encoding.
            MimeTypes.ForPath("Build/game.js.gz", out string type, out string enc);
            Assert.Equal(("application/javascript", "gzip"), (type, enc));
            MimeTypes.ForPath("Build/game.wasm.br", out type, out enc);
            Assert.Equal(("application/wasm", "br"), (type, enc));
        }

        [Fact]
        public void ConfigAndSettingsLoad()
        {
            string dir = FakeServer.Dir();
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{\"server_url\":\"http://example.com/\",\"google_client_id\":\" id \"}");
            // This covers --server with a separate value, a case-insensitive flag name, and
            // --smoke=x. Exactly two warnings are expected from this input.
            var c = LauncherConfig.Load(dir, new[] { "--server", "http://127.0.0.1:5099", "--LANG=en", "--smoke=x", "--nope" });
            Assert.Equal(new Uri("http://127.0.0.1:5099/"), c.Server);
            Assert.Equal("en", c.Language);
            Assert.Equal("x", c.SmokeDir);
            Assert.True(c.GoogleEnabled);
            Assert.Equal(2, c.Warnings.Count);

            // A non-loopback --server is ignored in favour of the default server. Here --quiet
            // leaves Quiet false.
            var remote = LauncherConfig.Load(FakeServer.Dir(), new[] { "--server=https://other.example/", "--quiet" });
            Assert.Equal(new Uri(LauncherConfig.DefaultServer + "/"), remote.Server);
            Assert.False(remote.Quiet);

            string file = Path.Combine(dir, "settings.json");
            // Language is lowercased, unknown quality becomes standard, and a music_last not in id
            // form is dropped. on_play marks the file as having legacy keys.
            File.WriteAllText(file, "{\"language\":\"PT\",\"quality\":\"8k\",\"music_last\":\"Tema 1\",\"on_play\":\"close\"}");
            var s = LauncherSettings.Load(file);
            Assert.Equal(("pt", "standard", null), (s.Language, s.Quality, s.MusicLast));
            Assert.True(s.HadLegacyKeys);
            s.Quality = "hd";
            s.MusicLast = "tema_1";
            s.Save();
            // Save writes only the known keys in this order, so the legacy key disappears.
            Assert.Equal("{\"language\":\"pt\",\"quality\":\"hd\",\"music_last\":\"tema_1\"}", File.ReadAllText(file));
        }

        [Fact]
        public void FolderKeySeesThroughLinks()
        {
            string dir = FakeServer.Dir();
            string real = Path.Combine(dir, "Real");
            Directory.CreateDirectory(real);
            string link = Path.Combine(dir, "link");
            // On Unix a real symlink is used; elsewhere the same folder with a trailing separator
            // stands in. Both must give the same key.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("ln", "-s \"" + real + "\" \"" + link + "\"").WaitForExit();
            else
                link = real + "\\";
            Assert.Equal(AppPaths.FolderKey(real), AppPaths.FolderKey(link));
            // The mutex name depends on the folder, so it must differ from the default.
            Assert.NotEqual(SingleInstance.DefaultMutex, SingleInstance.MutexName(new AppPaths(real)));
        }
    }
}
