/*
 * Checks the strings the launcher puts into its web UI: the music value and the script that
 * carries it, and the loading-screen script built from the ui folder's template.
 */
using System.IO;
using MiroRel.Core;
using MiroRel;
using Xunit;

namespace MiroRel.Tests
{
    public class ScriptTests
    {
        [Fact]
        public void MusicValueAndScriptCarryTheTrackSafely()
        {
            // The third and fourth arguments come out in swapped order. A NaN position becomes -1,
            // 0.5 becomes 0, and a track name holding "</script>" gives null.
            Assert.Equal("tema_1|12.5|1000|90", LauncherMusic.Value("tema_1", 12.5, 90, 1000));
            Assert.Equal("tema_1|-1|1000|0", LauncherMusic.Value("tema_1", double.NaN, 0.5, 1000));
            Assert.Null(LauncherMusic.Value("</script>", 1, 90, 1000));
            string js = LauncherMusic.Script("tema_1|1|2|3", "</script>");
            Assert.Contains("\\u003c/script\\u003e", js);
            Assert.Null(LauncherMusic.Script(null, "x"));
        }

        [Fact]
        public void LoadingScreenFillsItsTemplate()
        {
            FakeServer.UseTexts();
            string ui = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ui");
            string js = LoadingScreen.Script(ui);
            Assert.DoesNotContain("__STRINGS__", js);
            Assert.Contains(Json.Serialize(I18n.T("load.tip6")), js);
            Assert.Contains("data:image/webp;base64,", js);

            // A folder holding only the template, without the rest of the ui folder, must make
            // Script return null.
            string broken = FakeServer.Dir();
            File.Copy(Path.Combine(ui, "gameload.js"), Path.Combine(broken, "gameload.js"));
            Assert.Null(LoadingScreen.Script(broken));
        }
    }
}
