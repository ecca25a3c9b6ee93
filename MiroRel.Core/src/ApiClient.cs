using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{

/// <summary>
/// Outcome of one API call. Status 0 means no HTTP reply arrived at all. Ok needs both a JSON "ok":
/// true and a 2xx status.
/// </summary>
public sealed class ApiResult
{
    public bool Ok { get; set; }
    public int Status { get; set; }
    /// <summary>
    /// Starts as an empty ordinal-keyed map, so replies built by Fail still give callers a Data
    /// they can read without a null check.
    /// </summary>
    public Dictionary<string,object> Data { get; set; } = new Dictionary<string,object>(StringComparer.Ordinal);
    public string Error { get; set; }
    public string Message { get; set; }

    /// <summary>El launcher es demasiado viejo (426): hay que actualizarlo.</summary>
    public bool UpdateRequired { get { return Status == 426 || Error == "update_required"; } }
    /// <summary>Sesión no válida (401): volver al login. "wrong_password" es otra cosa.</summary>
    public bool BadSession { get { return Status == 401 && Error != "wrong_password"; } }
    /// <summary>No hubo respuesta del servidor (sin internet, servidor caído, proxy).</summary>
    public bool NetworkError { get { return Error == "network"; } }

    public static ApiResult Fail(int status, string error, string message)
    {
        return new ApiResult { Ok = false, Status = status, Error = error, Message = message };
    }
}

/// <summary>
/// Cliente de la API del launcher. Manda User-Agent BR-Legends/&lt;ver&gt;, Bearer y Accept-Language.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>Tope de la respuesta de una llamada de la API.</summary>
    public const int MaxReplyBytes = 1024 * 1024;

    private readonly HttpClient http;
    private readonly Uri server;
    public string LauncherVersion { get; private set; }
    public string UserAgent { get; private set; }

    /// <summary>Raíz del servidor.</summary>
    public Uri Server { get { return server; } }

    /// <summary>Idioma que se manda en Accept-Language.</summary>
    public string Language { get; set; }

    /// <summary>
    /// A null handler gets the default one below. A null timeout means 30 s. Because requests use
    /// ResponseHeadersRead, the HttpClient timeout only covers the wait for headers, and
    /// ReadCappedAsync gives the body a second timeout of the same length.
    /// </summary>
    public ApiClient(Uri server, string launcherVersion, HttpMessageHandler handler = null,
                     TimeSpan? timeout = null)
    {
        this.server = server;
        LauncherVersion = launcherVersion;
        UserAgent = "BR-Legends/" + launcherVersion + " (Windows)";
        Language = "es";

        // Curl y HttpWebRequest mandan "Expect: 100-continue" en los PUT/POST grandes y esperan
        // un permiso antes de mandar el cuerpo; uno que no entienda esa cabecera (o un proxy
        // frío) se queda colgado o cierra la conexión y el envío falla sin dejar rastro. Los PUT
        // del launcher son cortos: mejor no pedir ese permiso nunca.
        ServicePointManager.Expect100Continue = false;

        // This handler does not follow redirects. A 3xx reply therefore comes back with its own
        // status and, having no JSON body, as "bad_reply".
        if (handler == null)
        {
            // Cookies desactivadas: el launcher manda su propia sesión.
            handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false,
                UseCookies = false
            };
        }
        // Both the headers and the body can each use up this timeout, so a slow reply can take
        // about twice its value (60 s with the default) before it fails.
        http = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    public void Dispose() { http.Dispose(); }

    /// <summary>POST /api/launcher/login con el correo y la contraseña.</summary>
    public Task<ApiResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"email", email}, {"password", password} };
        return PostAsync("/api/launcher/login", body, null, ct);
    }

    /// <summary>POST /api/launcher/verify: el código y el aplazamiento.</summary>
    public Task<ApiResult> VerifyAsync(string pending, string code, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"pending", pending}, {"code", code} };
        return PostAsync("/api/launcher/verify", body, null, ct);
    }

    /// <summary>POST /api/launcher/resend: código nuevo para un aplazamiento.</summary>
    public Task<ApiResult> ResendAsync(string pending, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"pending", pending} };
        return PostAsync("/api/launcher/resend", body, null, ct);
    }

    /// <summary>POST /api/launcher/google con el id_token.</summary>
    public Task<ApiResult> GoogleAsync(string idToken, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"id_token", idToken} };
        return PostAsync("/api/launcher/google", body, null, ct);
    }

    /// <summary>POST /api/launcher/reset/start: pide el código para cambiar la contraseña.</summary>
    public Task<ApiResult> ResetStartAsync(string email, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"email", email} };
        return PostAsync("/api/launcher/reset/start", body, null, ct);
    }

    /// <summary>POST /api/launcher/reset/finish: el código del correo y la contraseña nueva.</summary>
    public Task<ApiResult> ResetFinishAsync(string pending, string code, string password,
                                            CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"pending", pending}, {"code", code}, {"password", password} };
        return PostAsync("/api/launcher/reset/finish", body, null, ct);
    }

    /// <summary>POST /api/launcher/me.</summary>
    public Task<ApiResult> MeAsync(string session, CancellationToken ct = default)
    {
        // Each call builds a fresh dictionary because PostAsync writes launcher_version into the
        // dictionary it receives.
        return PostAsync("/api/launcher/me", new Dictionary<string,object>(), session, ct);
    }

    /// <summary>POST /api/launcher/channels.</summary>
    public Task<ApiResult> ChannelsAsync(string session, CancellationToken ct = default)
    {
        return PostAsync("/api/launcher/channels", new Dictionary<string,object>(), session, ct);
    }

    /// <summary>POST /api/launcher/play: el token de juego.</summary>
    public Task<ApiResult> PlayAsync(string session, CancellationToken ct = default)
    {
        return PostAsync("/api/launcher/play", new Dictionary<string,object>(), session, ct);
    }

    /// <summary>POST /api/launcher/logout: revoca la sesión.</summary>
    public Task<ApiResult> LogoutAsync(string session, CancellationToken ct = default)
    {
        return PostAsync("/api/launcher/logout", new Dictionary<string,object>(), session, ct);
    }

    /// <summary>POST /api/launcher/account/name-check: comprueba un nombre.</summary>
    public Task<ApiResult> NameCheckAsync(string session, string name, CancellationToken ct = default)
    {
        return PostAsync("/api/launcher/account/name-check", new Dictionary< string,object> { {"name", name} }, session, ct);
    }

    /// <summary>POST /api/launcher/account/setup: nombre y, si viene, contraseña.</summary>
    public Task<ApiResult> SetupAsync(string session, string name, string password, CancellationToken ct = default)
    {
        var body = new Dictionary<string,object> { {"name", name} };
        // A null or empty password leaves the key out entirely; it is never sent as an empty
        // string.
        if (!string.IsNullOrEmpty(password))
            body["password"] = password;
        return PostAsync("/api/launcher/account/setup", body, session, ct);
    }

    /// <summary>POST /api/launcher/account/options.</summary>
    public Task<ApiResult> OptionsAsync(string session, CancellationToken ct = default)
    {
        return PostAsync("/api/launcher/account/options", new Dictionary<string,object>(), session, ct);
    }

    /// <summary>POST /api/launcher/account/options/set: guarda las opciones.</summary>
    public Task<ApiResult> OptionsSetAsync(string session, Dictionary<string,object> options,
                                           CancellationToken ct = default)
    {
        // The options are copied so the caller's dictionary does not get launcher_version added to
        // it. Null options send only launcher_version.
        var body = new Dictionary<string,object>(options ?? new Dictionary<string,object>());
        return PostAsync("/api/launcher/account/options/set", body, session, ct);
    }

    /// <summary>
    /// Network failures, timeouts and HTTP errors all come back as an ApiResult. Only cancellation
    /// of ct escapes, as OperationCanceledException.
    /// </summary>
    public async Task<ApiResult> PostAsync(string path, Dictionary<string,object> body, string session, CancellationToken ct)
    {
        body = body ?? new Dictionary<string,object>();
        // Always overwrites any launcher_version the caller put in the body.
        body["launcher_version"] = LauncherVersion;
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(body));

        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(server, path));
        var content = new ByteArrayContent(payload);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        req.Content = content;
        // With a null or empty session, no Authorization header is sent.
        if (!string.IsNullOrEmpty(session))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session);
        req.Headers.TryAddWithoutValidation("Accept-Language", Language);

        HttpResponseMessage resp;
        try
        {
            // The first catch has to stay ahead of the second, because TaskCanceledException is
            // also an OperationCanceledException. A TaskCanceledException while ct is not
            // cancelled is the client timeout, and it is reported as a network error.
            resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
            || ex is IOException || ex is WebException)
        {
            // Red o timeout ⇒ error genérico de red.
            Log.Warn("API " + path + ": sin conexión (" + ex.GetType().Name + ": " + ex.Message + ")");
            // Status 0 together with Error "network" is what NetworkError and callers use to tell
            // "no reply" apart from an HTTP error.
            return ApiResult.Fail(0, "network", Texts.Network);
        }

        using (resp)
        {
            int status = (int)resp.StatusCode;
            string text;
            try
            {
                // Throws InvalidDataException once the body passes MaxReplyBytes. The catch below
                // turns that into "network" as well.
                text = await ReadCappedAsync(resp.Content, MaxReplyBytes, http.Timeout, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // El cuerpo se cortó a mitad (red que se cae, proxy que mata la conexión): es un
                // error de red.
                Log.Warn("API " + path + ": respuesta cortada (" + ex.Message + ")");
                // Unlike a failed send, Status keeps the real HTTP code here even though Error is
                // "network".
                return ApiResult.Fail(status, "network", Texts.Network);
            }

            // Null for an empty body, for HTML error pages, or for JSON whose top level is not an
            // object.
            var data = Json.TryParseObject(text);
            if (data == null)
            {
                Log.Warn("API " + path + ": HTTP " + status + " sin JSON");
                // A 426 without JSON still maps to "update_required", so UpdateRequired works when
                // a proxy replaces the body.
                return ApiResult.Fail(status,
                    status == 426 ? "update_required" : "bad_reply",
                    DefaultMessage(status, Texts.BadReply));
            }

            var r = new ApiResult { Status = status, Data = data,
                                    Ok = JsonExt.Bool(data, "ok", false) && status >= 200 && status < 300 };
            if (!r.Ok)
            {
                // Error comes from the server's "error" string if present. Otherwise it is
                // "update_required" for 426, or "http_<status>", e.g. "http_502". A 2xx reply with
                // ok false gets "http_200".
                r.Error = JsonExt.Str(data, "error", null) ?? (status == 426 ? "update_required" : "http_" + status);
                r.Message = JsonExt.Str(data, "message", null);
                // A missing or blank server message falls back to a status-based text.
                if (string.IsNullOrWhiteSpace(r.Message))
                    r.Message = DefaultMessage(status, Texts.Generic);
                Log.Info("API " + path + ": HTTP " + status + " " + r.Error);
            }
            else
            {
                Log.Info("API " + path + ": HTTP " + status + " ok");
            }
            return r;
        }
    }

    /// <summary>
    /// Known statuses get their own text. Any other 5xx gets the generic 5xx text, so 502 gives
    /// native.http_5xx. Everything else, such as 400, gets the fallback.
    /// </summary>
    private static string DefaultMessage(int status, string fallback)
    {
        switch (status)
        {
            case 401: return I18n.T("native.http_401");
            case 403: return I18n.T("native.http_403");
            case 404: return I18n.T("native.http_404");
            case 410: return I18n.T("native.http_410");
            case 429: return I18n.T("native.http_429");
            case 426: return Texts.UpdateRequired;
            case 503: return I18n.T("native.http_503");
            default:  return status >= 500 ? I18n.T("native.http_5xx") : fallback;
        }
    }

    /// <summary>Lee el cuerpo entero, con un tope duro. El plazo del cliente acaba en las cabeceras
    /// (ResponseHeadersRead): el cuerpo tiene el suyo, y ct o el plazo cierran el flujo a mitad.</summary>
    private static async Task<string> ReadCappedAsync(HttpContent content, int cap, TimeSpan timeout, CancellationToken ct)
    {
        // Cancelling the linked source disposes the stream. This unblocks a read that does not
        // observe the token and ends the transfer midway.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
        using (cts.Token.Register(stream.Dispose))
        using (var ms = new MemoryStream())
        {
            // The body's timeout starts only after the stream is open.
            cts.CancelAfter(timeout);
            var buf = new byte[16 * 1024];
            int n;
            try
            {
                while ((n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                {
                    // The limit is checked before writing. A body of exactly cap bytes is accepted
                    // (1,048,576 for MaxReplyBytes), and one byte more throws.
                    if (ms.Length + n > cap)
                        throw new InvalidDataException("respuesta demasiado grande");
                    ms.Write(buf, 0, n);
                }
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
                // Cancellation by ct is rethrown as such. An expired timeout becomes
                // TaskCanceledException, which callers treat as a network error. Other exceptions,
                // such as the size limit, pass through unchanged.
                ct.ThrowIfCancellationRequested();
                throw new TaskCanceledException("la respuesta no terminó a tiempo");
            }
            // The body is always decoded as UTF-8, whatever charset the response declares.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    /// <summary>GET /launcher/manifest.json del servidor.</summary>
    public Task<ManifestFetch> GetManifestAsync(string etag, CancellationToken ct = default)
    {
        // The leading slash makes this resolve against the host root, not against any path in
        // Server.
        return GetManifestAsync(new Uri(server, "/launcher/manifest.json"), etag, ct);
    }

    /// <summary>Lee un manifiesto de la URL <paramref name="url"/>.</summary>
    public async Task<ManifestFetch> GetManifestAsync(Uri url, string etag, CancellationToken ct = default)
    {
        // Status 0 means failure. Body is filled only on 200. A 304 (after If-None-Match) and any
        // other status return with Body null.
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(etag))
            req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        req.Headers.TryAddWithoutValidation("Accept-Language", Language);
        // no-cache asks intermediate caches to revalidate with the server instead of serving a
        // stored copy.
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

        try
        {
            using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                var f = new ManifestFetch { Status = (int)resp.StatusCode };
                // The ETag text keeps its quotes and any W/ prefix, so it can be sent back
                // unchanged as If-None-Match.
                f.ETag = resp.Headers.ETag == null ? null : resp.Headers.ETag.ToString();
                if (resp.StatusCode == HttpStatusCode.OK)
                    f.Body = await ReadCappedAsync(resp.Content, 16 * 1024 * 1024, http.Timeout, ct).ConfigureAwait(false); // tope rígido del manifiesto
                return f;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
            || ex is IOException || ex is WebException || ex is InvalidDataException)
        {
            // Red, timeout o cuerpo demasiado grande.
            Log.Warn("manifest: sin conexión (" + ex.GetType().Name + ": " + ex.Message + ")");
            return new ManifestFetch { Status = 0 };
        }
    }
}

public sealed class ManifestFetch
{
    public int Status;
    public string Body;
    public string ETag;
}
}
