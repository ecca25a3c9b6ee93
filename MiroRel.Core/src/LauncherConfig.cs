/*
 * Builds the launcher's configuration in two passes. Load reads appsettings.json from the given
 * folder, then applies command-line arguments over it, so arguments win. Problems are collected in
 * Warnings instead of being thrown. FromValues runs the same ApplyFile step on a hand-built
 * dictionary. Every server address goes through TryParseServer, which cuts it down to a scheme,
 * host and port origin and lets the command line choose only a loopback address. Once all
 * arguments are read, the test-only switches are cleared unless the final server is loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MiroRel.Core
{
    // La configuración del launcher.
    //
    // Prioridad, de menor a mayor:  appsettings.json  <  argumentos de la línea de comandos.
    //
    //   * appsettings.json — la ruta de los datos, el Client ID de Google y, opcionalmente,
    //     un "server_url" y los puntos de entrada de Google. Se busca en la carpeta que se pasa a Load.
    //
    //   * argumentos     — --server=URL solo acepta direcciones locales, para las pruebas.
    //     (--data-dir, --lang, --quiet y --offscreen siguen funcionando para las pruebas.)
    public sealed class LauncherConfig
    {
        public const string DefaultServer = "https://app.launcher-site.example";
        public const string ConfigFileName = "appsettings.json";

        public static string ExeDirectory
        {
            get
            {
                // GetEntryAssembly can return null, for example when the code runs without a
                // managed entry point, so the folder of this library's assembly is used instead.
                return Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location
                    ?? typeof(LauncherConfig).Assembly.Location);
            }
        }

        /// <summary>
        /// This stays the default until a file or argument value passes TryParseServer. It is
        /// therefore always an origin ending in "/".
        /// </summary>
        public Uri    Server          { get; private set; } = new Uri(DefaultServer);
        public string DataDir         { get; private set; }
        public string SmokeDir        { get; private set; }
        public bool   Quiet           { get; private set; }
        public bool   DevTools        { get; private set; }
        public bool   Updated         { get; private set; }
        public bool   UpdateFailed    { get; private set; }
        public bool   Offscreen       { get; private set; }
        public bool   DragMessages    { get; private set; }
        public string Language        { get; private set; }
        public string GoogleClientId     { get; private set; } = "";
        public string GoogleClientSecret { get; private set; } = "";
        /// <summary>
        /// Only the client id decides this; a blank secret still counts as enabled.
        /// </summary>
        public bool GoogleEnabled => !string.IsNullOrWhiteSpace(GoogleClientId);
        // Vacíos: los de Google, como los tiene GoogleOptions.
        public string GoogleAuthEndpoint  { get; private set; } = "";
        public string GoogleTokenEndpoint { get; private set; } = "";

        public bool IsLocalServer => IsLoopback(Server);

        public Uri Site => SiteFor(Server);
        public static Uri SiteFor(Uri server) => GameUrlPolicy.SiblingHost(server, "") is string inside
            ? new UriBuilder(new Uri(server.GetLeftPart(UriPartial.Authority) + "/")) { Host = inside }.Uri
            : new Uri(server.GetLeftPart(UriPartial.Authority) + "/");

        // Versión del .exe del launcher (Assembly), no la del juego (config.json).
        public static string LauncherVersion
        {
            get
            {
                Version v = typeof(LauncherConfig).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        // Avisos para los registros.
        public List<string> Warnings { get; } = new List<string>();

        // -------------------- carga --------------------

        public static LauncherConfig Load(string exeDir, string[] args)
        {
            var c = new LauncherConfig();

            // 1) appsettings.json
            string appsettings = Path.Combine(exeDir ?? "", ConfigFileName);
            // A missing file is not a warning; the defaults simply stay.
            if (File.Exists(appsettings))
            {
                try
                {
                    c.ApplyFile(Json.ParseObject(File.ReadAllText(appsettings, System.Text.Encoding.UTF8)));
                }
                catch (Exception e)
                {
                    // A read or parse error only adds a warning, and the command-line arguments
                    // are still applied afterwards.
                    c.Warnings.Add(ConfigFileName + " no se pudo leer (" + e.Message + "); uso los valores por defecto.");
                }
            }

            // 2) Línea de comandos
            c.ApplyArgs(args ?? new string[0]);

            return c;
        }

        // Valores puestos a mano, sin leer appsettings.json.
        public static LauncherConfig FromValues(string server, string googleClientId = "", string googleClientSecret = "")
        {
            var c = new LauncherConfig();
            // The server goes through the same non-command-line check as the file, so a public
            // https origin is accepted. Endpoint keys are absent here, so both endpoints stay
            // empty.
            var datos = new Dictionary<string, object>
            {
                ["server_url"]         = server,
                ["google_client_id"]   = googleClientId,
                ["google_client_secret"] = googleClientSecret,
            };
            c.ApplyFile(datos);
            return c;
        }

        private void ApplyFile(Dictionary<string, object> d)
        {
            // An absent or blank server_url leaves Server unchanged and adds no warning.
            string server = JsonExt.Str(d, "server_url", null);
            if (!string.IsNullOrWhiteSpace(server))
            {
                if (TryParseServer(server, fromCommandLine: false, out Uri u, out string why))
                    Server = u;
                else
                    Warnings.Add("server_url no válido (" + why + "); uso " + DefaultServer + ".");
            }
            // The Google fields are overwritten on every call: a missing key becomes "", never
            // null.
            GoogleClientId     = (JsonExt.Str(d, "google_client_id", null) ?? "").Trim();
            GoogleClientSecret = (JsonExt.Str(d, "google_client_secret", null) ?? "").Trim();
            GoogleAuthEndpoint  = (JsonExt.Str(d, "google_auth_endpoint", null) ?? "").Trim();
            GoogleTokenEndpoint = (JsonExt.Str(d, "google_token_endpoint", null) ?? "").Trim();
        }

        /// <summary>Las opciones de GoogleSignIn: el client id y, si se dieron, los puntos de entrada propios.</summary>
        public GoogleOptions GoogleOptions()
        {
            var o = new GoogleOptions { ClientId = GoogleClientId, ClientSecret = GoogleClientSecret };
            // Empty endpoints are not copied, so GoogleOptions keeps its own defaults for them.
            if (GoogleAuthEndpoint != "") o.AuthEndpoint = GoogleAuthEndpoint;
            if (GoogleTokenEndpoint != "") o.TokenEndpoint = GoogleTokenEndpoint;
            return o;
        }

        private void ApplyArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string raw = args[i];
                // The split is at the first '='. An '=' in position 0 means no inline value.
                // "--lang=es" gives name "--lang" and value "es", while "--lang es" leaves value
                // null for needValue to fill.
                string name = raw.IndexOf('=') > 0 ? raw.Substring(0, raw.IndexOf('=')) : raw;
                string value = null;
                if (raw.IndexOf('=') > 0) value = raw.Substring(raw.IndexOf('=') + 1);

                // Option names match case-insensitively; values keep their case.
                switch (name.ToLowerInvariant())
                {
                    case "--server":
                        // needValue takes the next argument as it is, even if it starts with "--".
                        // So "--data-dir --quiet" sets DataDir to "--quiet" and --quiet is not
                        // applied.
                        if (!needValue(args, ref i, ref value)) break;
                        if (TryParseServer(value, fromCommandLine: true, out Uri u, out string why))
                            Server = u;
                        else Warnings.Add("--server ignorado: " + why);
                        break;
                    case "--data-dir":
                        if (!needValue(args, ref i, ref value)) break;
                        DataDir = value;
                        break;
                    case "--smoke":
                        if (!needValue(args, ref i, ref value)) break;
                        SmokeDir = value;
                        break;
                    case "--quiet":       Quiet = true;       break;
                    case "--devtools":    DevTools = true;    break;
                    case "--updated":     Updated = true;     break;
                    case "--update-failed": UpdateFailed = true; break;
                    case "--offscreen":   Offscreen = true;   break;
                    case "--drag-messages": DragMessages = true; break;
                    case "--lang":
                        if (!needValue(args, ref i, ref value)) break;
                        // A later unrecognised --lang sets Language back to null, discarding an
                        // earlier valid one.
                        Language = Languages.Normalize(value);
                        if (Language == null) Warnings.Add("--lang ignorado: " + value + " no es uno de los idiomas del launcher");
                        break;
                    default:
                        // Unknown options only warn, and the loop continues with the next
                        // argument.
                        Warnings.Add("opción desconocida: " + name);
                        break;
                }
            }

            // --smoke es una prueba autopropulsada; no tiene sentido contra un servidor real
            if (!IsLocalServer)
            {
                if (SmokeDir  != null) { Warnings.Add("--smoke solo funciona con un --server local."); SmokeDir = null; }
                if (Quiet)    { Warnings.Add("--quiet solo funciona con un --server local.");    Quiet = false; }
                if (DevTools) { Warnings.Add("--devtools solo funciona con un --server local."); DevTools = false; }
                if (Offscreen) { Warnings.Add("--offscreen solo funciona con un --server local."); Offscreen = false; }
            }
        }

        private bool needValue(string[] args, ref int i, ref string value)
        {
            // An inline value wins even when it is empty, so "--data-dir=" sets DataDir to ""
            // without a warning.
            if (value != null) return true;
            if (i + 1 < args.Length) { value = args[++i]; return true; }
            Warnings.Add(args[i] + " necesita un valor.");
            return false;
        }

        // -------------------- validación de server --------------------

        public static bool IsLoopback(Uri u)
        {
            if (u == null) return false;
            string h = u.Host.Trim('[', ']').ToLowerInvariant();
            return h == "127.0.0.1" || h == "localhost" || h == "::1";
        }

        // Solo la línea de comandos y appsettings.json fijan un servidor; desde la línea de
        // comandos solo se aceptan direcciones locales.
        public static bool TryParseServer(string text, bool fromCommandLine, out Uri server, out string why)
        {
            server = null; why = null;
            // Surrounding spaces are trimmed, and a null text becomes "", which fails as "not a
            // URL".
            if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out Uri u))
                { why = "no es una URL"; return false; }
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
                { why = "solo http o https"; return false; }
            if (!string.IsNullOrEmpty(u.UserInfo)) { why = "no lleva usuario ni contraseña"; return false; }
            if (u.AbsolutePath != "/" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
                { why = "solo el origen, sin ruta"; return false; }

            bool localOK = IsLoopback(u);
            if (fromCommandLine && !localOK)
                { why = "solo direcciones locales (127.0.0.1, localhost) para pruebas"; return false; }
            // This applies to appsettings.json too: a file may give a public server, but only over
            // https.
            if (u.Scheme == Uri.UriSchemeHttp && !localOK)
                { why = "http solo para direcciones locales"; return false; }

            server = new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
            return true;
        }
    }
}
