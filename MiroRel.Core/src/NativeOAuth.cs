using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>PKCE (RFC 7636): verifier and challenge S256 (code_challenge_method=S256).</summary>
    public static class Pkce
    {
        /// <summary>
        /// 66 characters: 26 upper, 26 lower, 10 digits and "-._~", the unreserved set a PKCE
        /// verifier may use.
        /// </summary>
        private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        /// <summary>Bias-free rejection: only bytes below 66*3 = 198.</summary>
        public static string NewVerifier(int length = 64)
        {
            // RFC 7636 limits a verifier to 43..128 characters.
            if (length < 43 || length > 128) throw new ArgumentOutOfRangeException(nameof(length));
            var sb = new StringBuilder(length);
            int n = Unreserved.Length; // 66
            // The buffer is refilled each round; about 198 of every 256 byte values are kept, so
            // 64 characters usually take one or two rounds.
            var bag = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                while (sb.Length < length)
                {
                    rng.GetBytes(bag);
                    // Bytes 0..197 map three-to-one onto the 66 characters, so each is equally
                    // likely; 198..255 are discarded. Example: byte 70 gives index 4, 'E'; byte
                    // 200 is skipped.
                    foreach (var b in bag)
                        if (b < n * 3)
                        {
                            sb.Append(Unreserved[b % n]);
                            // This break only leaves the foreach; the while condition then ends
                            // the outer loop.
                            if (sb.Length == length) break;
                        }
                }
            return sb.ToString();
        }

        /// <summary>
        /// S256: the SHA-256 of the ASCII verifier, base64url-encoded; 32 hash bytes give 43
        /// characters once the padding is trimmed.
        /// </summary>
        public static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        public static string NewState()
        {
            // 24 bytes divide evenly by 3, so the state is 32 base64url characters with no
            // padding.
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Base64Url(b);
        }

        public static string Base64Url(byte[] data)
        {
            // Turns standard Base64 into the URL-safe alphabet with no '=' padding, so values go
            // into query strings unescaped.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    // ---------------------------------------------------------------------
    // Loopback listener for the 127.0.0.1 redirect.
    // ---------------------------------------------------------------------

    public sealed class RedirectResult
    {
        /// <summary>
        /// Set once a request for "/" arrives, even if it then fails validation.
        /// </summary>
        public bool IsCallback;
        public string Code, State, Error;
        /// <summary>
        /// True only for a callback with no error and a non-empty code.
        /// </summary>
        public bool Ok { get { return IsCallback && Error == null && !string.IsNullOrEmpty(Code); } }
    }

    /// <summary>
    /// Loopback listener for the 127.0.0.1 redirect, built on a plain TcpListener.
    /// Accepts the first connection whose line is "GET /[?params] HTTP/1.x"; requests for
    /// other paths get a 404 without consuming the authorization attempt. The return page
    /// is static HTML with encoded strings, no scripts or redirects.
    /// </summary>
    public sealed class LoopbackRedirectListener : IDisposable
    {
        private readonly TcpListener listener;

        /// <summary>
        /// Port 0 lets the OS choose a free port, and Port reads back the one actually bound.
        /// </summary>
        public LoopbackRedirectListener(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start(); // bind 127.0.0.1 before opening the browser
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }
        /// <summary>
        /// The trailing slash matches the "/" path check in ParseRequest, and the token exchange
        /// must send this exact string again.
        /// </summary>
        public string RedirectUri { get { return "http://127.0.0.1:" + Port + "/"; } }

        public void Dispose()
        {
            // Stop may already have run from the cancellation callback in WaitAsync, so a
            // SocketException here is ignored.
            try { listener.Stop(); } catch (SocketException) { }
        }

        /// <summary>
        /// Interprets the HTTP request line: only "GET /[?params] HTTP/1.x". Only the first
        /// occurrence of each query parameter counts; error prevails over code and state,
        /// then the state must match the expected one.
        /// </summary>
        public static RedirectResult ParseRequest(string head, string expectedState)
        {
            var r = new RedirectResult();
            if (string.IsNullOrEmpty(head)) return r;
            var eol = head.IndexOf('\n');
            // Only the first line counts; Trim drops the trailing '\r'.
            var line = (eol >= 0 ? head.Substring(0, eol) : head).Trim();
            var parts = line.Split(' ');
            if (parts.Length < 3 || parts[0] != "GET" || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
                return r;
            string target = parts[1];
            int q = target.IndexOf('?');
            string path = q >= 0 ? target.Substring(0, q) : target;
            // Example: "GET /favicon.ico HTTP/1.1" has path "/favicon.ico", returns with
            // IsCallback false, and gets a 404.
            if (path != "/") return r; // 404, without consuming the attempt
            r.IsCallback = true;
            var table = ParseQuery(q >= 0 ? target.Substring(q + 1) : "");
            // State and code are recorded before the error check, so an error result still carries
            // them.
            table.TryGetValue("state", out r.State);
            table.TryGetValue("code", out r.Code);
            if (table.TryGetValue("error", out var err))
            {
                // A bare "error=" still yields a non-null Error, so Ok stays false.
                r.Error = string.IsNullOrEmpty(err) ? "error" : err; // error prevails over code
                return r;
            }
            // An empty expected state never matches, so a listener started without one cannot
            // succeed.
            if (string.IsNullOrEmpty(expectedState) || r.State == null ||
                !Hashing.FixedTimeEquals(r.State, expectedState))
            {
                r.Error = "state_mismatch";
                return r;
            }
            // no_code is reported only after the state has matched.
            if (string.IsNullOrEmpty(r.Code)) r.Error = "no_code";
            return r;
        }

        public static Dictionary<string, string> ParseQuery(string query)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty pairs are skipped, so "a=1&&b=2" parses; a key with no '=' maps to "". For
            // "code=a&code=b" the code is "a".
            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = Decode(eq >= 0 ? pair.Substring(0, eq) : pair);
                string v = eq >= 0 ? Decode(pair.Substring(eq + 1)) : "";
                if (!d.ContainsKey(k)) d[k] = v; // only the first occurrence counts
            }
            return d;
        }

        /// <summary>
        /// '+' becomes a space before percent-decoding, so "%2B" still decodes to '+'.
        /// </summary>
        private static string Decode(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        /// <summary>Accept loop: requests for other paths get a 404 without consuming the
        /// attempt; the first request for / ends the listener.</summary>
        public async Task<RedirectResult> WaitAsync(string expectedState, CancellationToken ct)
        {
            // Stopping the listener makes a pending AcceptTcpClientAsync throw, which is the only
            // way cancellation interrupts the wait.
            using (ct.Register(() => { try { listener.Stop(); } catch (SocketException) { } }))
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                    using (client)
                    {
                        var stream = client.GetStream();
                        string head;
                        try { head = await ReadHeadAsync(stream, ct).ConfigureAwait(false); }
                        catch (Exception ex) when (ex is IOException || ex is TimeoutException) { continue; }
                        var r = ParseRequest(head, expectedState);
                        // Non-callback requests, including an empty head from a connection closed
                        // without data, get a 404 and the loop continues.
                        if (!r.IsCallback) { await WriteResponseAsync(stream, 404, "text/plain; charset=utf-8", "no encontrado").ConfigureAwait(false); continue; }
                        // Any callback ends the loop, successful or not, with the matching page
                        // sent first.
                        await WriteResponseAsync(stream, 200, "text/html; charset=utf-8", r.Ok ? DonePage() : FailPage()).ConfigureAwait(false);
                        return r;
                    }
                }
            }
        }

        private static async Task<string> ReadHeadAsync(NetworkStream s, CancellationToken ct)
        {
            var buf = new byte[8192]; int len = 0;
            // Aggregate deadline for the whole request read: a browser pre-connect that
            // sends nothing and holds the connection open would otherwise block the
            // accept loop until ct fires. A stalled client is dropped, the loop re-accepts.
            var deadline = Task.Delay(TimeSpan.FromSeconds(10), ct);
            // Stops at a blank line ending the headers, when the peer closes, or when 8192 bytes
            // have arrived; in the last two cases the partial text is returned.
            while (len < buf.Length)
            {
                var read = s.ReadAsync(buf, len, buf.Length - len, ct);
                // The 10-second deadline is shared by every read of this request; it also
                // completes if ct is cancelled, which raises a TimeoutException here.
                if (await Task.WhenAny(read, deadline).ConfigureAwait(false) != read) throw new TimeoutException();
                int n = await read.ConfigureAwait(false); if (n <= 0) break; len += n;
                // The whole buffer is decoded again after each read, so a terminator split across
                // reads is still found.
                var text = Encoding.ASCII.GetString(buf, 0, len);
                if (text.Contains("\r\n\r\n") || text.Contains("\n\n")) return text;
            }
            return Encoding.ASCII.GetString(buf, 0, len);
        }

        private static async Task WriteResponseAsync(NetworkStream s, int status, string type, string body)
        {
            var data = Encoding.UTF8.GetBytes(body);
            // Content-Length counts the UTF-8 bytes of the body, not its characters; Connection:
            // close keeps to one response per connection.
            var head = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") +
                       "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length +
                       "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            try
            {
                var h = Encoding.ASCII.GetBytes(head);
                await s.WriteAsync(h, 0, h.Length).ConfigureAwait(false);
                await s.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await s.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException) { }
        }

        // Static HTML page, its texts localized through I18n.
        private const string PageStyle = "<style>body{background:#0b0f19;color:#f8e7c0;font-family:'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0}div{text-align:center}h1{color:#fbbf24;font-size:28px}p{color:#cbd5e1}</style>";

        private static string DonePage() { return Page(I18n.T("native.google_page_done"), I18n.T("native.google_page_done_text")); }

        private static string FailPage() { return Page(I18n.T("native.google_page_fail"), I18n.T("native.google_page_fail_text")); }

        private static string Page(string title, string text)
        {
            // Title and text are HTML-encoded before they go into the page.
            return "<!doctype html><html lang=\"" + I18n.Language + "\"><head><meta charset=\"utf-8\"><title>Buddy Rush Adventure</title>" + PageStyle + "</head><body><div><h1>" +
                   WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></div></body></html>";
        }
    }

    // ---------------------------------------------------------------------
    // Google auth provider with a loopback redirect (no extra dependencies).
    // ---------------------------------------------------------------------

    public sealed class GoogleOptions
    {
        public string ClientId;
        /// <summary>
        /// Sent to the token endpoint only when non-empty.
        /// </summary>
        public string ClientSecret;                       // optional (public client)
        public string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        public string TokenEndpoint = "https://oauth2.googleapis.com/token";
        /// <summary>
        /// Bounds only the wait for the browser redirect; the code exchange uses the caller's token
        /// and its own 30-second HTTP timeout.
        /// </summary>
        public TimeSpan Timeout = TimeSpan.FromMinutes(5);
    }

    public sealed class GoogleSignIn : IGoogleSignIn
    {
        private readonly GoogleOptions options;
        private readonly HttpMessageHandler handler;

        public GoogleSignIn(GoogleOptions options, HttpMessageHandler handler = null)
        {
            // When a handler is given, the HttpClient is built over it without taking ownership,
            // so it is not disposed here.
            this.options = options; this.handler = handler;
        }

        /// <summary>
        /// Every value is percent-escaped; the openid scope is what makes the token response
        /// include an id_token.
        /// </summary>
        public static string BuildAuthorizationUrl(GoogleOptions o, string redirectUri, string challenge, string state)
        {
            var q = new List<string> {
                "response_type=code",
                "client_id=" + Uri.EscapeDataString(o.ClientId),
                "redirect_uri=" + Uri.EscapeDataString(redirectUri),
                "scope=" + Uri.EscapeDataString("openid email profile"),
                "code_challenge=" + Uri.EscapeDataString(challenge),
                "code_challenge_method=S256",
                "state=" + Uri.EscapeDataString(state),
                "prompt=select_account"
            };
            return o.AuthEndpoint + "?" + string.Join("&", q);
        }

        public async Task<string> GetIdTokenAsync(Action<string> openBrowser, CancellationToken ct)
        {
            // Checked before any port is bound or the browser is opened.
            if (string.IsNullOrWhiteSpace(options.ClientId)) throw new InvalidOperationException("Google sin client id");
            var verifier = Pkce.NewVerifier(64);
            var state = Pkce.NewState();
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var listener = new LoopbackRedirectListener(0))
            {
                // The linked source cancels the wait on either the caller's token or
                // options.Timeout, whichever comes first.
                timeout.CancelAfter(options.Timeout);
                var url = BuildAuthorizationUrl(options, listener.RedirectUri, Pkce.Challenge(verifier), state);
                Log.Info("Google: se abre el navegador (redirección a 127.0.0.1:" + listener.Port + ")");
                openBrowser(url);
                RedirectResult cb;
                try { cb = await listener.WaitAsync(state, timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new GoogleSignInException(I18n.T("native.google_timeout")); }
                if (!cb.Ok)
                {
                    Log.Info("Google: el navegador volvió con " + (cb.Error ?? "sin código"));
                    // Only access_denied gets the denied message; state_mismatch, no_code and
                    // other errors all read as incomplete.
                    throw new GoogleSignInException(I18n.T(
                        cb.Error == "access_denied" ? "native.google_denied" : "native.google_incomplete"));
                }
                // The exchange must reuse the verifier behind the challenge and the identical
                // redirect URI.
                return await ExchangeCodeAsync(cb.Code, verifier, listener.RedirectUri, ct).ConfigureAwait(false);
            }
        }

        public async Task<string> ExchangeCodeAsync(string code, string verifier, string redirectUri, CancellationToken ct)
        {
            var kv = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("client_id", options.ClientId),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("code_verifier", verifier)
            };
            if (!string.IsNullOrEmpty(options.ClientSecret))
                kv.Add(new KeyValuePair<string, string>("client_secret", options.ClientSecret));
            using (var http = handler != null ? new HttpClient(handler, false) : new HttpClient())
            {
                // When this timeout fires, the TaskCanceledException is reported below as a
                // network error because ct itself is not cancelled.
                http.Timeout = TimeSpan.FromSeconds(30);
                HttpResponseMessage resp;
                try { resp = await http.PostAsync(options.TokenEndpoint, new FormUrlEncodedContent(kv), ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                { throw new GoogleSignInException(Texts.Network); }
                using (resp)
                {
                    var json = Json.TryParseObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var idToken = JsonExt.Str(json, "id_token");
                    // A success status without an id_token is treated as a rejection too.
                    if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(idToken))
                    {
                        // Never log the response body: it may echo the authorization code or tokens.
                        Log.Warn("Google: el intercambio del código falló (HTTP " + (int)resp.StatusCode + " " + JsonExt.Str(json, "error") + ")");
                        throw new GoogleSignInException(I18n.T("native.google_rejected"));
                    }
                    return idToken;
                }
            }
        }
    }

    public sealed class GoogleSignInException : Exception
    {
        /// <summary>
        /// The message is already localized text meant to be shown to the player.
        /// </summary>
        public GoogleSignInException(string message) : base(message) { }
    }
}
