using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MiroRel.Core;
using Xunit;

namespace MiroRel.Tests
{
    public class AccountTests
    {
        private static Dictionary<string, object> Account(string name) => new Dictionary<string, object>
        { ["email"] = "ana@example.com", ["name"] = name, ["name_chosen"] = name != "", ["has_password"] = true };

        private static FakeServer SignupServer()
        {
            var s = new FakeServer();
            s.Api["/api/launcher/login"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["needs_code"] = true, ["pending"] = "p1", ["expires_in"] = 600L });
            s.Api["/api/launcher/verify"] = (b, _) => (string)b["pending"] == "p1" && (string)b["code"] == "123456"
                ? (200, new Dictionary<string, object> { ["ok"] = true, ["session"] = "s1", ["created"] = true, ["account"] = Account("") })
                : (400, (object)new Dictionary<string, object> { ["ok"] = false, ["error"] = "bad_code", ["message"] = "Código incorrecto", ["attempts_left"] = 2L });
            s.Api["/api/launcher/me"] = (b, bearer) => bearer == "s1"
                ? (200, new Dictionary<string, object> { ["ok"] = true, ["account"] = Account("Ana_1"), ["characters"] = new List<object>
                    { new Dictionary<string, object> { ["name"] = "Ana", ["class_name"] = "knight", ["level"] = 12L, ["max_level"] = 60L } } })
                : (401, (object)new Dictionary<string, object> { ["ok"] = false, ["error"] = "bad_session" });
            return s;
        }

        [Fact]
        public async Task EmailCodeSignInIsRestoredNextStart()
        {
            var server = SignupServer();
            string file = Path.Combine(FakeServer.Dir(), "session.bin");
            var c = new LauncherController(server.Client(), new SessionStore(file));

            var login = await c.LoginAsync("ana@example.com", "secreto1");
            Assert.True((bool)login["needs_code"]);
            var wrong = await c.VerifyAsync("000000");
            Assert.Equal(2L, wrong["attempts_left"]);
            var verify = await c.VerifyAsync(" 123456 ");
            Assert.True((bool)verify["ok"]);
            Assert.True((bool)verify["created"]);
            Assert.Equal(12L, ((Dictionary<string, object>)((List<object>)verify["characters"])[0])["level"]);

            var next = new LauncherController(server.Client(), new SessionStore(file));
            var restored = await next.RestoreAsync();
            Assert.True((bool)restored["ok"]);
            Assert.Equal("Ana_1", LauncherController.ChosenName(next.Account));
            Assert.DoesNotContain("ana@example.com", File.ReadAllText(file));
        }

        [Fact]
        public async Task RestoreKeepsTheSessionOfflineAndForgetsARefusedOne()
        {
            var server = SignupServer();
            string file = Path.Combine(FakeServer.Dir(), "session.bin");
            var store = new SessionStore(file);
            store.Save(new SessionData { Server = "http://127.0.0.1:5099", Session = "old", Email = "ana@example.com" });

            server.Down = true;
            var offline = await new LauncherController(server.Client(), store).RestoreAsync();
            Assert.Equal("network", offline["error"]);
            Assert.Equal("ana@example.com", offline["email_hint"]);
            Assert.NotNull(store.Load("http://127.0.0.1:5099"));

            server.Down = false;
            var refused = await new LauncherController(server.Client(), store).RestoreAsync();
            Assert.Equal("bad_session", refused["error"]);
            Assert.Null(store.Load("http://127.0.0.1:5099"));
            Assert.Equal("no_session", (await new LauncherController(server.Client(), store).RestoreAsync())["error"]);
        }

        [Fact]
        public async Task FailuresCarryTheServersDetails()
        {
            var server = new FakeServer();
            server.Api["/api/launcher/login"] = (b, _) => (string)b["email"] == "ban@example.com"
                ? (403, new Dictionary<string, object> { ["ok"] = false, ["error"] = "banned", ["message"] = "Bloqueada",
                    ["banned"] = new Dictionary<string, object> { ["until"] = "2027-01-01", ["reason"] = "trampas" } })
                : (426, (object)"<html>upgrade</html>");
            var c = new LauncherController(server.Client(), new SessionStore(Path.Combine(FakeServer.Dir(), "s.bin")));

            var bad = await c.LoginAsync("ana@example.com", "123");
            Assert.Equal("bad_input", bad["error"]);
            Assert.Equal(I18n.T("native.password_length"), bad["message"]);
            Assert.Empty(server.Requests);

            var ban = await c.LoginAsync("ban@example.com", "secreto1");
            Assert.Equal("2027-01-01", ban["until"]);
            Assert.Equal("trampas", ban["reason"]);

            var old = await c.LoginAsync("ana@example.com", "secreto1");
            Assert.Equal(true, old["update_required"]);
            Assert.Equal(Texts.UpdateRequired, old["message"]);
            Assert.Equal("no_session", (await c.PlayAsync())["error"]);
        }
    }
}
