/*
 * Runs Google sign-in through LauncherController. The FakeServer plays both the token endpoint and
 * the launcher API, and a scripted browser answers the launcher's loopback redirect. Each case
 * builds a fresh controller and checks its own result: success, denial, a state mismatch, a
 * refused token, cancellation, time-out, and no Google setup. The second test reads the Google
 * endpoints from appsettings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MiroRel.Core;
using Xunit;

namespace MiroRel.Tests
{
    public class GoogleTests
    {
        /// <summary>The player's browser: it answers the launcher's loopback listener as the consent page would.</summary>
        private static Action<string> Browser(Func<Dictionary<string, string>, string> answer)
        {
            return url =>
            {
                var q = LoopbackRedirectListener.ParseQuery(new Uri(url).Query.TrimStart('?'));
                string reply = answer(q);
                if (reply != null) Task.Run(() => new HttpClient().GetAsync(q["redirect_uri"] + "?" + reply));
            };
        }

        [Fact]
        public async Task GoogleSignInEndsInTheAccountOrInItsOwnMessage()
        {
            string challenge = null;
            var server = new FakeServer();
            // The token is granted only when the verifier hashes to the challenge the browser saw.
            // This proves the launcher sent the verifier that belongs to its own challenge.
            server.Api["/token"] = (b, _) => (string)b["code"] == "c1" && Pkce.Challenge((string)b["code_verifier"]) == challenge
                ? (200, new Dictionary<string, object> { ["id_token"] = "idt" })
                : (400, (object)new Dictionary<string, object> { ["error"] = "invalid_grant" });
            server.Api["/api/launcher/google"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true, ["session"] = "s1", ["created"] = true,
                ["account"] = new Dictionary<string, object> { ["email"] = "ana@gmail.com", ["name_chosen"] = false, ["has_password"] = false } });
            server.Api["/api/launcher/me"] = (b, _) => (200, new Dictionary<string, object> { ["ok"] = true });
            var options = new GoogleOptions { ClientId = "cid", AuthEndpoint = "http://127.0.0.1:5099/auth", TokenEndpoint = "http://127.0.0.1:5099/token" };
            // Every controller gets its own session file but shares options, so changing
            // options.Timeout later affects the controllers made after it.
            LauncherController Controller(Action<string> browser) =>
                new LauncherController(server.Client(), new SessionStore(Path.Combine(FakeServer.Dir(), "s.bin")), () => new GoogleSignIn(options, server), browser);

            var ok = Controller(Browser(q => { challenge = q["code_challenge"]; return "code=c1&state=" + q["state"]; }));
            var signedIn = await ok.GoogleAsync();
            Assert.True((bool)signedIn["created"]);
            Assert.True(ok.NeedsName);

            Assert.Equal(I18n.T("native.google_denied"), (await Controller(Browser(q => "error=access_denied&state=" + q["state"])).GoogleAsync())["message"]);
            Assert.Equal(I18n.T("native.google_incomplete"), (await Controller(Browser(q => "code=c1&state=other")).GoogleAsync())["message"]);
            // This browser does not record the new challenge. The token route therefore compares
            // against the first run's challenge, refuses with invalid_grant, and the rejected
            // message follows.
            Assert.Equal(I18n.T("native.google_rejected"), (await Controller(Browser(q => "code=c1&state=" + q["state"])).GoogleAsync())["message"]);

            var cancel = new CancellationTokenSource(300);
            // The browser never answers, so only the 300 ms token ends the wait.
            Assert.Equal("cancelled", (await Controller(Browser(q => null)).GoogleAsync(cancel.Token))["error"]);
            options.Timeout = TimeSpan.FromMilliseconds(300);
            Assert.Equal(I18n.T("native.google_timeout"), (await Controller(Browser(q => null)).GoogleAsync())["message"]);
            // A controller built without a Google factory must answer google_off.
            Assert.Equal("google_off", (await new LauncherController(server.Client(), new SessionStore("x")).GoogleAsync())["error"]);
        }

        [Fact]
        public void GoogleEndpointsComeFromTheSettings()
        {
            string dir = FakeServer.Dir();
            // The token endpoint is padded with spaces and must come back trimmed. AuthEndpoint is
            // absent, so the default from GoogleOptions must apply.
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{\"google_client_id\":\"cid\",\"google_token_endpoint\":\" http://127.0.0.1:5080/google/token \"}");
            var o = LauncherConfig.Load(dir, new string[0]).GoogleOptions();
            Assert.Equal(("cid", "http://127.0.0.1:5080/google/token"), (o.ClientId, o.TokenEndpoint));
            Assert.Equal(new GoogleOptions().AuthEndpoint, o.AuthEndpoint);
        }
    }
}
