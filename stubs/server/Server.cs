// Stand-in for the BR-Legends launcher server (the game's server is not rebuilt): in-memory accounts, sessions and
// e-mail codes (a "mailed" code is printed here), the update manifests built at start from the files of one folder
// per quality, the game files under /play/, the launcher installer, and a stand-in for Google's sign-in.
// Usage: LauncherServer.exe [--port 5080] [--game DIR] [--min-version V] [--launcher-version V --installer FILE]
//        [--ban EMAIL] [--no-options] [--channels-off] [--code-ttl SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Server
{
    sealed class Account
    {
        public string Email, Password, Name = "";
        public bool NameChosen;
        public Dictionary<string, object> Options = new Dictionary<string, object>();
        public List<object> Characters = new List<object>();
    }

    sealed class Pending { public string Email, Password, Code, Kind; public DateTime Expires; public int Attempts = 3; }

    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Pending> Codes = new Dictionary<string, Pending>();
    static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, int> Failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string[]> GoogleCodes = new Dictionary<string, string[]>();
    static readonly Dictionary<string, string> IdTokens = new Dictionary<string, string>();
    static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    static readonly Dictionary<string, string> Opt = new Dictionary<string, string>();
    static readonly string[] OptionNames = { "camera_zoom", "keys", "show_damage", "show_bars", "bgm_volume", "fx_volume", "party_mission_mode", "fps_limit" };

    static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--")) Opt[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        string port = Get("port", "5080");
        BuildManifests(Get("game", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game")));
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("servidor de prueba en http://127.0.0.1:" + port + "/");
        while (true)
        {
            var ctx = http.GetContext();
            try { Handle(ctx); }
            catch (Exception ex) { Console.WriteLine("error: " + ex); ctx.Response.StatusCode = 500; }
            try { ctx.Response.Close(); } catch (Exception) { }
        }
    }

    static string Get(string name, string def) { return Opt.TryGetValue(name, out string v) ? v : def; }

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }

    static string Random(int bytes) { return Convert.ToBase64String(RandomBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    static string Sha(byte[] data) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(data).Select(x => x.ToString("x2"))); }

    static int Version(string v) { return (v ?? "0").Split('.').Take(3).Select((p, i) => (int.TryParse(p, out int n) ? n : 0) * (int)Math.Pow(1000, 2 - i)).Sum(); }

    // ------------------------------------------------------------------ manifests and files

    static void BuildManifests(string game)
    {
        var tiers = new Dictionary<string, object>();
        Dictionary<string, object> standard = null;
        foreach (string tier in new[] { "ultra", "hd", "standard" })
        {
            string dir = Path.Combine(game, tier);
            if (!Directory.Exists(dir)) continue;
            string url = tier == "standard" ? "/play/" : "/play/" + tier + "/";
            // A quality's folder holds only what differs from the standard one; the rest is the standard file.
            var found = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string d in tier == "standard" ? new[] { dir } : new[] { Path.Combine(game, "standard"), dir })
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    found[f.Substring(d.Length + 1).Replace('\\', '/')] = f;
            var files = new List<object>();
            foreach (var kv in found)
            {
                byte[] data = File.ReadAllBytes(kv.Value);
                Files[url + kv.Key] = data;
                files.Add(new Dictionary<string, object> { ["path"] = kv.Key, ["size"] = data.Length, ["sha256"] = Sha(data) });
            }
            string build = Sha(Encoding.UTF8.GetBytes(Js.Serialize(files))).Substring(0, 16);
            var m = new Dictionary<string, object> { ["build"] = build, ["base"] = url, ["version"] = "2.0." + files.Count, ["files"] = files };
            if (tier == "standard") { standard = m; continue; }
            Files["/launcher/manifest-" + tier + ".json"] = Encoding.UTF8.GetBytes(Js.Serialize(m));
            tiers[tier] = new Dictionary<string, object>
            { ["manifest"] = "/launcher/manifest-" + tier + ".json", ["build"] = build, ["bytes"] = files.Sum(f => (int)((Dictionary<string, object>)f)["size"]) };
        }
        standard["tiers"] = tiers;
        if (Opt.ContainsKey("launcher-version") || Opt.ContainsKey("min-version"))
        {
            var launcher = new Dictionary<string, object> { ["version"] = Get("launcher-version", null), ["min_version"] = Get("min-version", null) };
            if (Opt.TryGetValue("installer", out string installer))
            {
                byte[] exe = File.ReadAllBytes(installer);
                string name = "/launcher/BuddyRushAdventure-Setup-" + Get("launcher-version", "") + ".exe";
                Files[name] = exe;
                launcher["url"] = name;
                launcher["size"] = exe.Length;
                launcher["sha256"] = Sha(exe);
            }
            standard["launcher"] = launcher;
        }
        Files["/launcher/manifest.json"] = Encoding.UTF8.GetBytes(Js.Serialize(standard));
        Console.WriteLine("manifiestos: estándar " + standard["build"] + ", calidades: " + string.Join(", ", tiers.Keys));
    }

    static void ServeFile(HttpListenerContext ctx, string path)
    {
        var res = ctx.Response;
        if (!Files.TryGetValue(path, out byte[] data)) { res.StatusCode = 404; return; }
        string etag = "\"" + Sha(data).Substring(0, 16) + "\"";
        if (ctx.Request.Headers["If-None-Match"] == etag) { res.StatusCode = 304; return; }
        string name = path;
        if (path.EndsWith(".gz")) { res.AddHeader("Content-Encoding", "gzip"); name = path.Substring(0, path.Length - 3); }
        if (path.EndsWith(".br")) { res.AddHeader("Content-Encoding", "br"); name = path.Substring(0, path.Length - 3); }
        res.ContentType = name.EndsWith(".html") ? "text/html; charset=utf-8" : name.EndsWith(".js") ? "application/javascript"
            : name.EndsWith(".json") ? "application/json" : name.EndsWith(".css") ? "text/css" : "application/octet-stream";
        res.AddHeader("ETag", etag);
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
    }

    // ------------------------------------------------------------------ requests

    static void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        Console.WriteLine(ctx.Request.HttpMethod + " " + path);
        if (path == "/google/auth") { GoogleAuth(ctx); return; }
        if (path == "/google/token") { GoogleToken(ctx); return; }
        if (ctx.Request.HttpMethod == "GET") { ServeFile(ctx, path); return; }
        if (!path.StartsWith("/api/launcher/")) { ctx.Response.StatusCode = 404; return; }

        string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var body = Js.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
        var (status, reply) = Api(path.Substring(14), body, token);
        byte[] bytes = Encoding.UTF8.GetBytes(Js.Serialize(reply));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    static (int, object) Fail(int status, string error, string message, Dictionary<string, object> extra = null)
    {
        var r = new Dictionary<string, object> { ["ok"] = false, ["error"] = error, ["message"] = message };
        foreach (var kv in extra ?? new Dictionary<string, object>()) r[kv.Key] = kv.Value;
        return (status, r);
    }

    static (int, object) Ok(Dictionary<string, object> extra = null)
    {
        var r = new Dictionary<string, object> { ["ok"] = true };
        foreach (var kv in extra ?? new Dictionary<string, object>()) r[kv.Key] = kv.Value;
        return (200, r);
    }

    static string S(Dictionary<string, object> b, string key) { return b.TryGetValue(key, out object v) ? v as string : null; }

    static Dictionary<string, object> View(Account a)
    {
        return new Dictionary<string, object> { ["email"] = a.Email, ["name"] = a.Name, ["name_chosen"] = a.NameChosen, ["has_password"] = a.Password != null };
    }

    static (int, object) StartSession(Account a, bool created)
    {
        string session = Random(24);
        Sessions[session] = a.Email;
        return Ok(new Dictionary<string, object> { ["session"] = session, ["account"] = View(a), ["created"] = created });
    }

    static Dictionary<string, object> Banned(string email)
    {
        return Get("ban", null) == email ? new Dictionary<string, object> { ["until"] = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd"), ["reason"] = "Uso de trampas" } : null;
    }

    static (int, object) NewCode(string kind, string email, string password, string pending = null)
    {
        pending = pending ?? Random(16);
        int ttl = int.Parse(Get("code-ttl", "600"));
        var p = new Pending { Email = email, Password = password, Kind = kind, Expires = DateTime.UtcNow.AddSeconds(ttl) };
        p.Code = (BitConverter.ToUInt32(RandomBytes(4), 0) % 1000000).ToString("000000");
        Codes[pending] = p;
        Console.WriteLine("CORREO a " + email + ": tu código es " + p.Code + " (" + kind + ", caduca en " + ttl + " s)");
        return Ok(new Dictionary<string, object> { ["needs_code"] = kind == "signup", ["pending"] = pending, ["email"] = email, ["expires_in"] = ttl });
    }

    static (int, object) CheckCode(Dictionary<string, object> b, string kind, out Pending p)
    {
        string id = S(b, "pending") ?? "";
        if (!Codes.TryGetValue(id, out p) || p.Kind != kind) return Fail(410, "expired", "Ese código ya no vale: pide otro.");
        if (p.Expires < DateTime.UtcNow) { Codes.Remove(id); return Fail(410, "expired", "El código caducó: pide otro."); }
        if (S(b, "code") != p.Code)
        {
            if (--p.Attempts <= 0) { Codes.Remove(id); return Fail(410, "expired", "Demasiados intentos: pide otro código."); }
            return Fail(400, "bad_code", "Código incorrecto.", new Dictionary<string, object> { ["attempts_left"] = p.Attempts });
        }
        Codes.Remove(id);
        return (200, null);
    }

    static (int, object) Api(string call, Dictionary<string, object> b, string token)
    {
        string min = Get("min-version", null);
        if (min != null && Version(S(b, "launcher_version")) < Version(min))
            return Fail(426, "update_required", "Este launcher es demasiado viejo: instala la versión " + min + ".");
        Account a = token != null && Sessions.TryGetValue(token, out string owner) ? Accounts[owner] : null;
        switch (call)
        {
            case "login":
            {
                string email = (S(b, "email") ?? "").Trim(), password = S(b, "password") ?? "";
                if (!email.Contains("@")) return Fail(400, "bad_email", "Ese correo no es válido.");
                if (Banned(email) != null) return Fail(403, "banned", "Esta cuenta está bloqueada.", new Dictionary<string, object> { ["banned"] = Banned(email) });
                if (!Accounts.TryGetValue(email, out Account acc)) return NewCode("signup", email, password);
                Failures.TryGetValue(email, out int fails);
                if (fails >= 5) return Fail(429, "too_many", "Demasiados intentos: espera un minuto.", new Dictionary<string, object> { ["retry_after"] = 60 });
                if (acc.Password != password)
                {
                    Failures[email] = ++fails;
                    return Fail(401, "wrong_password", "Contraseña incorrecta.", new Dictionary<string, object> { ["attempts_left"] = 5 - fails });
                }
                Failures.Remove(email);
                return StartSession(acc, false);
            }
            case "verify":
            {
                var check = CheckCode(b, "signup", out Pending p);
                if (check.Item2 != null) return check;
                var acc = Accounts[p.Email] = new Account { Email = p.Email, Password = p.Password };
                return StartSession(acc, true);
            }
            case "resend":
                return Codes.TryGetValue(S(b, "pending") ?? "", out Pending old) ? NewCode(old.Kind, old.Email, old.Password) : Fail(410, "expired", "Empieza otra vez.");
            case "reset/start":
            {
                string email = (S(b, "email") ?? "").Trim();
                if (!Accounts.ContainsKey(email)) return Fail(404, "no_account", "No hay ninguna cuenta con ese correo.");
                return NewCode("reset", email, null);
            }
            case "reset/finish":
            {
                var check = CheckCode(b, "reset", out Pending p);
                if (check.Item2 != null) return check;
                Accounts[p.Email].Password = S(b, "password");
                return StartSession(Accounts[p.Email], false);
            }
            case "google":
            {
                if (!IdTokens.TryGetValue(S(b, "id_token") ?? "", out string email)) return Fail(401, "google_rejected", "Google no confirmó la cuenta.");
                IdTokens.Remove(S(b, "id_token"));
                bool created = !Accounts.ContainsKey(email);
                if (created) Accounts[email] = new Account { Email = email };
                return StartSession(Accounts[email], created);
            }
        }
        if (a == null) return Fail(401, "bad_session", "Tu sesión terminó: vuelve a entrar.");
        switch (call)
        {
            case "me":
            {
                var r = new Dictionary<string, object> { ["account"] = View(a), ["characters"] = a.Characters };
                if (Banned(a.Email) != null) r["banned"] = Banned(a.Email);
                return Ok(r);
            }
            case "channels":
                if (Opt.ContainsKey("channels-off")) return Ok(new Dictionary<string, object> { ["enabled"] = false });
                return Ok(new Dictionary<string, object> { ["enabled"] = true, ["current"] = 1, ["channels"] = Enumerable.Range(1, 3).Select(i =>
                    (object)new Dictionary<string, object> { ["id"] = i, ["name"] = "Canal " + i, ["load"] = Sessions.Count * 10 / i }).ToList() });
            case "play":
                if (!a.NameChosen) return Fail(409, "name_required", "Elige un nombre antes de jugar.");
                return Ok(new Dictionary<string, object> { ["name"] = a.Name, ["token"] = Random(18) });
            case "logout":
                Sessions.Remove(token);
                return Ok();
            case "account/name-check":
            {
                string name = S(b, "name") ?? "";
                bool taken = Accounts.Values.Any(x => x != a && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                return Ok(new Dictionary<string, object> { ["available"] = !taken, ["reason"] = taken ? "taken" : null });
            }
            case "account/setup":
            {
                string name = S(b, "name") ?? "";
                if (Accounts.Values.Any(x => x != a && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return Fail(409, "name_taken", "Ese nombre ya lo tiene otra cuenta.");
                a.Name = name;
                a.NameChosen = true;
                if (a.Password == null && S(b, "password") != null) a.Password = S(b, "password");
                if (a.Characters.Count == 0)
                    a.Characters.Add(new Dictionary<string, object> { ["character_id"] = 1, ["name"] = name, ["class_id"] = 1, ["class_name"] = "warrior",
                        ["class_title"] = "Guerrero", ["gender"] = "f", ["level"] = 1, ["max_level"] = 60, ["costume_id"] = 0 });
                return Ok(new Dictionary<string, object> { ["account"] = View(a) });
            }
            case "account/options":
            case "account/options/set":
                if (Opt.ContainsKey("no-options")) return Fail(404, "not_found", "Este servidor no guarda ajustes.");
                foreach (string name in OptionNames.Where(b.ContainsKey))
                {
                    object v = b[name];
                    bool ok = name == "keys" ? v is string k && k.Split(',').Length == 9
                        : name == "party_mission_mode" || name == "fps_limit" ? v is string : v is int;
                    if (!ok) return Fail(400, "invalid_option", "Valor no válido para " + name + ".", new Dictionary<string, object> { ["option"] = name });
                    if (call.EndsWith("set")) a.Options[name] = v;
                }
                return Ok(new Dictionary<string, object> { ["options"] = a.Options });
        }
        return Fail(404, "not_found", "No existe " + call + ".");
    }

    // ------------------------------------------------------------------ Google's sign-in

    static void GoogleAuth(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        string redirect = q["redirect_uri"] ?? "", state = Uri.EscapeDataString(q["state"] ?? "");
        string email = q["login_hint"];
        if (q["deny"] != null) { ctx.Response.Redirect(redirect + "?error=access_denied&state=" + state); return; }
        if (string.IsNullOrEmpty(email) || !redirect.StartsWith("http://127.0.0.1:") || q["code_challenge_method"] != "S256")
        {
            // The consent page: an e-mail to sign in as, or a refusal.
            string form = string.Concat(q.AllKeys.Where(k => k != "login_hint").Select(k =>
                "<input type=hidden name=\"" + WebUtility.HtmlEncode(k) + "\" value=\"" + WebUtility.HtmlEncode(q[k]) + "\">"));
            byte[] page = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Google (prueba)</title><form>" + form
                + "<input name=login_hint type=email placeholder=correo> <button>Permitir</button> <button name=deny value=1>Denegar</button></form>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(page, 0, page.Length);
            return;
        }
        string code = Random(16);
        // These codes never expire and stay until they are exchanged, whereas Google's
        // authorization codes are short-lived.
        GoogleCodes[code] = new[] { email, q["code_challenge"], redirect, q["client_id"] };
        ctx.Response.Redirect(redirect + "?code=" + code + "&state=" + state);
    }

    static void GoogleToken(HttpListenerContext ctx)
    {
        var form = new Dictionary<string, string>();
        foreach (string pair in new StreamReader(ctx.Request.InputStream).ReadToEnd().Split('&'))
            if (pair.Contains("=")) form[Uri.UnescapeDataString(pair.Split('=')[0])] = Uri.UnescapeDataString(pair.Split('=')[1].Replace('+', ' '));
        object reply;
        string challenge = null;
        if (form.TryGetValue("code_verifier", out string verifier))
            using (var sha = SHA256.Create())
                challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (form.TryGetValue("code", out string code) && GoogleCodes.TryGetValue(code, out string[] g) && g[1] == challenge
            && form.TryGetValue("redirect_uri", out string redirect) && redirect == g[2] && form.TryGetValue("client_id", out string client) && client == g[3])
        {
            GoogleCodes.Remove(code);
            // The id token is a random opaque string that only this server's google call accepts,
            // and only once. Google's token endpoint returns a signed JWT, with an access token
            // and an expiry alongside it.
            string idToken = Random(32);
            IdTokens[idToken] = g[0];
            reply = new Dictionary<string, object> { ["id_token"] = idToken, ["token_type"] = "Bearer" };
        }
        else
        {
            ctx.Response.StatusCode = 400;
            reply = new Dictionary<string, object> { ["error"] = "invalid_grant" };
        }
        byte[] bytes = Encoding.UTF8.GetBytes(Js.Serialize(reply));
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
