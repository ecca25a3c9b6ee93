/*
 * Drives LauncherController against a FakeServer through email sign-in with a code, session
 * restore, failures with server details, password reset, the name step and account jobs. Each test
 * fills FakeServer.Api with routes. Each route receives the decoded request body and the bearer
 * token and returns a status and a reply. The tests then check the dictionaries the controller
 * hands back. Session files sit in fresh temporary directories from FakeServer.Dir, so each test
 * starts with no saved session. Two controllers given the same file stand for two launcher starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiroRel.Core;
using Xunit;

namespace MiroRel.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// name_chosen is true only for a non-empty name, so Account("") describes a new account
        /// that still has to pass the name step.
        /// </summary>
        private static Dictionary<string, object> Account(string name) => new Dictionary<string, object>
        { ["email"] = "ana@example.com", ["name"] = name, ["name_chosen"] = name != "", ["has_password"] = true };

        /// <summary>
        /// Login always asks for a code under pending "p1". Verify accepts only that pending with
        /// code "123456", and a wrong code gets 400 with attempts_left 2. The me route answers only
        /// bearer "s1"; any other session gets 401 bad_session, which the restore test relies on.
        /// </summary>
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

            // VerifyAsync later receives only the code, so the controller has to keep the pending
            // id from this login between calls.
            var login = await c.LoginAsync("ana@example.com", "secreto1");
            Assert.True((bool)login["needs_code"]);
            var wrong = await c.VerifyAsync("000000");
            Assert.Equal(2L, wrong["attempts_left"]);
            // The verify route compares the exact string "123456", so this passes only if the
            // controller trims the spaces before sending.
            var verify = await c.VerifyAsync(" 123456 ");
            Assert.True((bool)verify["ok"]);
            Assert.True((bool)verify["created"]);
            // Characters come only from the me route, so the verify result must include a me call
            // made with the new session "s1".
            Assert.Equal(12L, ((Dictionary<string, object>)((List<object>)verify["characters"])[0])["level"]);

            // A second controller on the same file acts as the next launcher start; it has only
            // the saved session to go on.
            var next = new LauncherController(server.Client(), new SessionStore(file));
            var restored = await next.RestoreAsync();
            Assert.True((bool)restored["ok"]);
            Assert.Equal("Ana_1", LauncherController.ChosenName(next.Account));
            // The saved session must not hold the email as plain text, even though the session
            // still serves an email hint after restore.
            Assert.DoesNotContain("ana@example.com", File.ReadAllText(file));
        }

        [Fact]
        public async Task RestoreKeepsTheSessionOfflineAndForgetsARefusedOne()
        {
            var server = SignupServer();
            string file = Path.Combine(FakeServer.Dir(), "session.bin");
            var store = new SessionStore(file);
            // Sessions are looked up by server authority, which is FakeServer.Root without its
            // trailing slash.
            store.Save(new SessionData { Server = "http://127.0.0.1:5099", Session = "old", Email = "ana@example.com" });

            // While Down is set, every request throws as an unreachable host would. Restore must
            // report "network", give back the saved email as a hint, and keep the session on disk.
            server.Down = true;
            var offline = await new LauncherController(server.Client(), store).RestoreAsync();
            Assert.Equal("network", offline["error"]);
            Assert.Equal("ana@example.com", offline["email_hint"]);
            Assert.NotNull(store.Load("http://127.0.0.1:5099"));

            // A server that sends its headers and then stalls: the client's time-out and the caller's cancellation still end the call.
            var stall = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            stall.Start();
            _ = Task.Run(async () =>
            {
                // The header promises 99 body bytes but only one is sent, so reading the body
                // never finishes. Every accepted connection gets the same header.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 99\r\n\r\n{");
                while (true) await (await stall.AcceptTcpClientAsync()).GetStream().WriteAsync(head, 0, head.Length);
            });
            var stalled = new Uri("http://127.0.0.1:" + ((IPEndPoint)stall.LocalEndpoint).Port + "/");
            // The session is saved under the stalled server's authority so that RestoreAsync finds
            // it and calls out.
            store.Save(new SessionData { Server = stalled.GetLeftPart(UriPartial.Authority), Session = "old" });
            // This client has a one-second time-out. The 20-second delay in WhenAny keeps the test
            // from hanging, and Assert.Same checks that the restore ended first.
            var slow = new LauncherController(new ApiClient(stalled, "1.0.4", null, TimeSpan.FromSeconds(1)), store).RestoreAsync();
            Assert.Same(slow, await Task.WhenAny(slow, Task.Delay(20000)));
            Assert.Equal("network", (await slow)["error"]);
            using (var cts = new CancellationTokenSource(500))
            {
                // This client has no time-out of its own, so only the 500 ms token can end the
                // call, and it must surface as a cancellation rather than a network result.
                var cancelled = new LauncherController(new ApiClient(stalled, "1.0.4"), store).RestoreAsync(cts.Token);
                Assert.Same(cancelled, await Task.WhenAny(cancelled, Task.Delay(20000)));
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            }
            stall.Stop();

            // Back online, the server refuses "old" with bad_session. The saved session must then
            // be deleted, so the following restore finds none.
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
            // Any other email gets 426 with an HTML body. FakeServer sends string replies as they
            // are, so this checks a reply that is not JSON.
            server.Api["/api/launcher/login"] = (b, _) => (string)b["email"] == "ban@example.com"
                ? (403, new Dictionary<string, object> { ["ok"] = false, ["error"] = "banned", ["message"] = "Bloqueada",
                    ["banned"] = new Dictionary<string, object> { ["until"] = "2027-01-01", ["reason"] = "trampas" } })
                : (426, (object)"<html>upgrade</html>");
            var c = new LauncherController(server.Client(), new SessionStore(Path.Combine(FakeServer.Dir(), "s.bin")));

            // A three-character password is refused before any request is made, as the empty
            // Requests list proves.
            var bad = await c.LoginAsync("ana@example.com", "123");
            Assert.Equal("bad_input", bad["error"]);
            Assert.Equal(I18n.T("native.password_length"), bad["message"]);
            Assert.Empty(server.Requests);

            // The ban details sit in a nested "banned" object on the server, but the result must
            // carry until and reason at its top level.
            var ban = await c.LoginAsync("ban@example.com", "secreto1");
            Assert.Equal("2027-01-01", ban["until"]);
            Assert.Equal("trampas", ban["reason"]);

            // A 426 with an unreadable body must still turn into update_required with the shared
            // update text.
            var old = await c.LoginAsync("ana@example.com", "secreto1");
            Assert.Equal(true, old["update_required"]);
            Assert.Equal(Texts.UpdateRequired, old["message"]);
            Assert.Equal("no_session", (await c.PlayAsync())["error"]);
        }
    
        [Fact]
        public async Task ResetThenNameStepThenAccountJobs()
        {
            var server = SignupServer();
            var saved = new Dictionary<string, object>();
            server.Api["/api/launcher/reset/start"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["pending"] = "r1" });
            server.Api["/api/launcher/reset/finish"] = (b, _) => (string)b["pending"] == "r1" && (string)b["password"] == "nueva123"
                ? (200, new Dictionary<string, object> { ["ok"] = true, ["session"] = "s1", ["account"] = Account("") })
                : (400, (object)new Dictionary<string, object> { ["ok"] = false, ["error"] = "bad_code" });
            server.Api["/api/launcher/account/name-check"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["available"] = (string)b["name"] != "Taken" });
            // The me and setup routes share chosen, so after SetupAsync the account that me
            // reports carries the new name.
            string chosen = "";
            server.Api["/api/launcher/me"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["account"] = Account(chosen) });
            server.Api["/api/launcher/account/setup"] = (b, _) => { chosen = (string)b["name"]; return (200, new Dictionary<string, object> { ["ok"] = true, ["account"] = Account(chosen) }); };
            server.Api["/api/launcher/channels"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["enabled"] = true, ["current"] = 2L, ["channels"] = new List<object> { 1L, 2L } });
            server.Api["/api/launcher/account/options/set"] = (b, _) => { saved = b; return (200, new Dictionary<string, object> { ["ok"] = true, ["options"] = b }); };
            // A 404 on reading options must turn into an "unsupported" result rather than a plain
            // failure.
            server.Api["/api/launcher/account/options"] = (b, _) => (404, new Dictionary<string, object> { ["ok"] = false, ["error"] = "not_found" });
            server.Api["/api/launcher/logout"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true });
            string file = Path.Combine(FakeServer.Dir(), "session.bin");
            var c = new LauncherController(server.Client(), new SessionStore(file));

            // A malformed email is refused before any request is made.
            Assert.Equal("bad_input", (await c.ResetStartAsync("not-an-email"))["error"]);
            Assert.True((bool)(await c.ResetStartAsync("ana@example.com"))["ok"]);
            // Finishing a reset signs in with an account that has no name, so play is refused with
            // name_required until setup.
            Assert.True((bool)(await c.ResetFinishAsync("123456", "nueva123"))["ok"]);
            Assert.True(c.NeedsName);
            Assert.Equal("name_required", (await c.PlayAsync())["error"]);

            // "a!" must be judged invalid before any request is made, so the request count stays
            // the same.
            int before = server.Requests.Count;
            Assert.Equal("invalid", (await c.NameCheckAsync("a!"))["reason"]);
            Assert.Equal(before, server.Requests.Count);
            Assert.False((bool)(await c.NameCheckAsync("Taken"))["available"]);
            Assert.True((bool)(await c.SetupAsync("Ana_1", "x"))["ok"]);
            // A fresh SessionStore reads the file again, which proves that setup wrote the chosen
            // name to disk.
            Assert.Equal("Ana_1", new SessionStore(file).Load("http://127.0.0.1:5099").Name);

            Assert.Equal(2L, (await c.ChannelsAsync())["current"]);
            Assert.True((bool)(await c.GameOptionsAsync())["unsupported"]);
            // A volume of 300 is refused and the result names the option at fault. The zoom of 120
            // in the same call does not save anything.
            Assert.Equal("fx_volume", (await c.SetGameOptionsAsync(new Dictionary<string, object> { ["camera_zoom"] = 120L, ["fx_volume"] = 300L }))["option"]);
            // The string "120" must reach the server as the number 120, and the unknown key
            // "other" must be dropped before sending.
            Assert.True((bool)(await c.SetGameOptionsAsync(new Dictionary<string, object> { ["camera_zoom"] = "120", ["other"] = 1L }))["ok"]);
            Assert.Equal(120L, saved["camera_zoom"]);
            Assert.False(saved.ContainsKey("other"));

            // Logout must delete the session file, so the controller has no session left for
            // MeAsync.
            await c.LogoutAsync();
            Assert.False(File.Exists(file));
            Assert.Equal("no_session", (await c.MeAsync())["error"]);
        }
    }
}
