/*
 * Hosts the launcher page in a WebView2 control inside a borderless window and routes the page's
 * JSON commands to the account controller, the updater and the game cache. Each command goes
 * through OnWebMessage to RunAsync, and its result is posted back with the same id; progress and
 * toasts are posted as events without an id. The updating and Playing flags keep update, repair,
 * tier switch, cache clearing and play from overlapping. Playing navigates the same WebView to the
 * cached build and serves its files through a request filter, and a failure on a higher tier falls
 * back to standard and reloads the launcher page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiroRel.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MiroRel
{
    /// <summary>
    /// La ventana del launcher: la página de ui\ en WebView2 y, detrás, el núcleo. La página manda
    /// {id, cmd, ...} y recibe {id, result} con lo que devolvió el núcleo; los avisos van como {event}.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>El mensaje con el que otra instancia pide que esta ventana se muestre; 0 = ninguno.</summary>
        public static int ShowMeMessage;

        private readonly LauncherConfig config;
        private readonly AppPaths paths;
        private readonly LauncherSettings settings;
        private readonly string uiDir = Path.Combine(LauncherConfig.ExeDirectory, "ui");
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly ApiClient api;
        private readonly LauncherController controller;
        private readonly GameCache cache;
        private readonly HttpFileFetcher fetcher;
        private readonly Updater updater;
        /// <summary>
        /// Answers game-file requests from the cache. It is pointed at the current build on
        /// startup, after every update run and before play, and at nothing after the cache is
        /// cleared.
        /// </summary>
        private readonly GameFileServer files;
        /// <summary>
        /// Stays null when the WebView has no child window, and then nothing is logged about
        /// presses on close.
        /// </summary>
        private CaptionForwarder forwarder;
        /// <summary>
        /// Set once a smoke result is being written, so the 60-second watchdog and the after-update
        /// trigger don't both write one.
        /// </summary>
        private bool smokeStarted;
        /// <summary>
        /// Token source of the sign-in in progress, so google_cancel can cancel it; null when none
        /// is running.
        /// </summary>
        private CancellationTokenSource google;
        /// <summary>
        /// True while UpdateAsync runs. While set, a second update, play and cache clearing are all
        /// refused as busy.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Outcome of the last update, repair, switch or fallback. It is read by init, by play's
        /// too-old check, by the tier switch and by the smoke result.
        /// </summary>
        private UpdateOutcome lastUpdate;
        /// <summary>
        /// Set after a game failure has forced the standard tier. It is sent in init so the page
        /// can explain the change.
        /// </summary>
        private TierFallback fallback;
        /// <summary>
        /// Launcher version whose installation failed, taken from update.json and sent to the page
        /// in init.
        /// </summary>
        private string updateFailed;
        /// <summary>
        /// The /play/ request filter is added on the first play only, so repeated plays don't
        /// register it again.
        /// </summary>
        private bool filtering;

        /// <summary>
        /// Set just before the game is navigated to. It is cleared only when the game reports a
        /// failure on a non-standard build, and while set, updates and cache clearing are refused.
        /// </summary>
        public bool Playing { get; private set; }

        /// <summary>Se puede cambiar el tamaño con el borde mientras la ventana no está maximizada.</summary>
        public bool CanResize { get { return WindowState == FormWindowState.Normal; } }

        /// <summary>
        /// Builds the window and then the core objects in dependency order: the API client feeds
        /// the controller, the fetcher and the updater, and the file server starts on the build the
        /// cache records as current. ReadUpdateSteps runs last because it writes into the updater.
        /// </summary>
        public MainForm(LauncherConfig config, AppPaths paths, LauncherSettings settings)
        {
            this.config = config;
            this.paths = paths;
            this.settings = settings;
            Text = "Buddy Rush Adventure";
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(11, 15, 25);
            MinimumSize = new Size(960, 600);
            ClientSize = new Size(1280, 760);
            StartPosition = FormStartPosition.CenterScreen;
            // Restored before the offscreen check, so a test placement overrides any saved
            // position.
            RestoreWindow();
            if (Native.OffscreenShift != 0)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(SystemInformation.VirtualScreen.Left - Native.OffscreenShift, SystemInformation.VirtualScreen.Top);
                ShowInTaskbar = false;
            }
            Controls.Add(web);

            api = new ApiClient(config.Server, LauncherConfig.LauncherVersion) { Language = I18n.Language };
            // Stays null when Google sign-in is off. Otherwise each sign-in creates a fresh client
            // from the config options.
            Func<IGoogleSignIn> google = null;
            if (config.GoogleEnabled)
                google = () => new GoogleSignIn(config.GoogleOptions());
            controller = new LauncherController(api, new SessionStore(paths.SessionFile), google, Native.OpenExternal);
            cache = new GameCache(paths.GameDir);
            fetcher = new HttpFileFetcher(api.UserAgent);
            // Starts on the saved quality and carries the --updated state into the updater.
            updater = new Updater(api, fetcher, cache, paths.UpdateDir, LauncherConfig.LauncherVersion) { Tier = settings.Quality, Continuing = config.Updated };
            files = new GameFileServer(cache, cache.LoadCurrent(), new GameUrlPolicy(config.Server));
            ReadUpdateSteps();
        }

        /// <summary>update.json: la actualización del launcher que se estaba instalando. Con --updated se sigue con
        /// el juego (paso 2 de 2); con --update-failed esa versión no se vuelve a intentar sola.</summary>
        private void ReadUpdateSteps()
        {
            // The file is read only on a run started after a launcher install, whether it
            // succeeded or failed.
            if (!config.Updated && !config.UpdateFailed) return;
            try
            {
                var steps = File.Exists(paths.UpdateStepsFile) ? Json.TryParseObject(File.ReadAllText(paths.UpdateStepsFile)) : null;
                string version = JsonExt.Str(steps, "version");
                Log.Info("update.json: " + (config.Updated ? "el launcher se actualizó" : "falló la instalación de la " + version));
                // A skip is recorded only for a failed install with a known version. For example,
                // a failed 2.1 sets SkipVersion to 2.1 and reports 2.1 to the page through
                // update_failed.
                if (config.UpdateFailed && version != null)
                {
                    updater.SkipVersion = version;
                    updateFailed = version;
                }
                // Deleted after reading so the next normal start doesn't act on it again. A read
                // or delete error is only logged.
                File.Delete(paths.UpdateStepsFile);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("update.json no se pudo leer: " + ex.Message);
            }
        }

        /// <summary>
        /// If WebView2 can't be created in the app's own data folder, the window closes with exit
        /// code 1 before any handler is wired.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, paths.WebViewDir, null);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                Log.Error("WebView2 no arrancó", ex);
                Program.ExitCode = 1;
                Close();
                return;
            }
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = config.DevTools;
            core.Settings.AreDefaultContextMenusEnabled = config.DevTools;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsNonClientRegionSupportEnabled = true;
            core.WebMessageReceived += OnWebMessage;
            // Every navigation, whether to the launcher page or to the game, is reported to the
            // file server as a new document.
            core.NavigationStarting += (o, a) => files.DocumentStarted(true);
            core.WebResourceRequested += OnWebResourceRequested;
            // A CaptionForwarder is attached only when the WebView host has a child window; its
            // counts are logged on close.
            IntPtr child = Native.FirstChild(web.Handle);
            if (child != IntPtr.Zero) forwarder = new CaptionForwarder(this, child);
            core.Navigate(new Uri(Path.Combine(uiDir, "index.html")).AbsoluteUri);
            // In smoke runs, a failed result is written if the page hasn't produced one within 60
            // seconds.
            if (config.SmokeDir != null)
            {
                await Task.Delay(60000);
                if (!smokeStarted) await SmokeAsync(false, "la página no arrancó");
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Tags the window handle with the message number under ShowMeProp. This is how
            // FindInstance in another process recognises the window.
            if (ShowMeMessage != 0) Native.SetProp(Handle, Native.ShowMeProp, new IntPtr(ShowMeMessage));
        }

        protected override void WndProc(ref Message m)
        {
            // The registered message restores a minimized window, shows it and brings it forward.
            // It is consumed here and never reaches the default handler.
            if (ShowMeMessage != 0 && m.Msg == ShowMeMessage)
            {
                Log.Info("otra instancia pidió mostrar la ventana");
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                return;
            }
            base.WndProc(ref m);
        }

        public void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        public void ShowSystemMenu()
        {
            Native.SystemMenu(Handle);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (forwarder != null && config.DragMessages)
                Log.Info("arrastres: " + forwarder.Presses + " pulsaciones, " + forwarder.DoubleClicks + " dobles clics"
                    + (forwarder.IsOutermost ? "" : "; otro procedimiento tapó el nuestro"));
            // An offscreen test window would save a position off every monitor, so bounds are
            // saved only for on-screen runs.
            if (Native.OffscreenShift == 0) SaveWindow();
            base.OnFormClosing(e);
        }

        // ============================================================= window.json ====

        private void RestoreWindow()
        {
            // A missing file or unparsable JSON keeps the default size and centring.
            var o = File.Exists(paths.WindowFile) ? Json.TryParseObject(File.ReadAllText(paths.WindowFile)) : null;
            if (o == null) return;
            var r = new Rectangle((int)JsonExt.Long(o, "x", 0), (int)JsonExt.Long(o, "y", 0),
                (int)JsonExt.Long(o, "width", 0), (int)JsonExt.Long(o, "height", 0));
            // The saved rectangle is used only if it meets the minimum size and overlaps some
            // monitor's working area. For example, 800×600 is rejected against the 960×600
            // minimum, and a rectangle on a monitor that is gone falls back to centring.
            if (r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
            // Maximized is applied even when the rectangle was rejected.
            if (JsonExt.Bool(o, "maximized", false)) WindowState = FormWindowState.Maximized;
        }

        private void SaveWindow()
        {
            // When the window is maximized or minimized, RestoreBounds holds the normal-size
            // rectangle, so the next start reopens at that size rather than at full screen.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            try
            {
                File.WriteAllText(paths.WindowFile, Json.Serialize(new Dictionary<string, object>
                {
                    ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height,
                    ["maximized"] = WindowState == FormWindowState.Maximized
                }));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("window.json no se pudo guardar: " + ex.Message);
            }
        }

        // ================================================================= la página ====

        private void Post(Dictionary<string, object> message)
        {
            // Does nothing before WebView2 has started.
            web.CoreWebView2?.PostWebMessageAsJson(Json.Serialize(message));
        }

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages without a cmd are ignored. Any exception from a command becomes an internal
            // error result, so the page still gets a reply.
            var msg = Json.TryParseObject(e.WebMessageAsJson);
            string cmd = JsonExt.Str(msg, "cmd");
            if (cmd == null) return;
            object result;
            try
            {
                result = await RunAsync(cmd, msg);
            }
            catch (Exception ex)
            {
                Log.Error("orden " + cmd, ex);
                result = new Dictionary<string, object> { ["ok"] = false, ["error"] = "internal", ["message"] = Texts.Generic };
            }
            // A reply is sent only when the page gave an id, and the id is echoed back as it was
            // sent.
            if (msg.ContainsKey("id")) Post(new Dictionary<string, object> { ["id"] = msg["id"], ["result"] = result });
            // In a smoke run, the first update result ends the run after a 1.5-second pause. The
            // run passes only if the update didn't fail.
            if (cmd == "update" && config.SmokeDir != null && !smokeStarted)
            {
                await Task.Delay(1500);
                await SmokeAsync(lastUpdate != null && lastUpdate.Kind != UpdateKind.Failed, lastUpdate?.Message);
            }
        }

        private static Dictionary<string, object> Ok()
        {
            return new Dictionary<string, object> { ["ok"] = true };
        }

        /// <summary>
        /// Dispatches each page command. The result is either a core object or a dictionary, and an
        /// unknown command is logged and answered with error unknown.
        /// </summary>
        private async Task<object> RunAsync(string cmd, Dictionary<string, object> m)
        {
            switch (cmd)
            {
                case "init": return Init();
                case "language":
                    // When Normalize yields null, I18n keeps its current language. The API client
                    // follows whatever language I18n ends up using, and the reply is a full init
                    // so the page reloads its texts.
                    settings.Language = Languages.Normalize(JsonExt.Str(m, "lang"));
                    I18n.Use(settings.Language ?? I18n.Language);
                    api.Language = I18n.Language;
                    settings.Save();
                    Log.Info("idioma elegido: " + I18n.Language);
                    return Init();
                case "open": Native.OpenExternal(JsonExt.Str(m, "url")); return Ok();
                case "minimize": WindowState = FormWindowState.Minimized; return Ok();
                case "maximize": ToggleMaximize(); return Ok();
                case "close": Close(); return Ok();

                case "restore": return await controller.RestoreAsync();
                case "login": return await controller.LoginAsync(JsonExt.Str(m, "email"), JsonExt.Str(m, "password"));
                case "verify": return await controller.VerifyAsync(JsonExt.Str(m, "code"));
                case "resend": return await controller.ResendAsync();
                case "change_email": return controller.ChangeEmail();
                case "reset_start": return await controller.ResetStartAsync(JsonExt.Str(m, "email"));
                case "reset_finish": return await controller.ResetFinishAsync(JsonExt.Str(m, "code"), JsonExt.Str(m, "password"));
                case "google":
                    // The source exists only for the duration of the sign-in call. The finally
                    // block clears it, so a late google_cancel does nothing.
                    google = new CancellationTokenSource();
                    try { return await controller.GoogleAsync(google.Token); }
                    finally { google = null; }
                case "google_cancel": google?.Cancel(); return Ok();
                case "name_check": return await controller.NameCheckAsync(JsonExt.Str(m, "name"));
                case "setup": return await controller.SetupAsync(JsonExt.Str(m, "name"), JsonExt.Str(m, "password"));
                case "me": return await controller.MeAsync();
                case "channels": return await controller.ChannelsAsync();
                case "options": return await controller.GameOptionsAsync();
                case "options_set": return await controller.SetGameOptionsAsync(JsonExt.Obj(m, "options"));
                case "logout": return await controller.LogoutAsync();

                // No cancellation token is passed, so update, repair and switch runs can't be
                // cancelled from the page.
                case "update": return await UpdateAsync(p => updater.RunAsync(p, default(CancellationToken)));
                case "repair": return await UpdateAsync(p => updater.RepairAsync(p, default(CancellationToken)));
                case "tier":
                    // A missing or unknown tier becomes standard.
                    string tier = Tiers.OrStandard(JsonExt.Str(m, "tier"));
                    var switched = await UpdateAsync(p => updater.SwitchTierAsync(tier, p, default(CancellationToken)));
                    // The choice is saved only when the switch didn't fail and ended on the
                    // requested tier. For example, asking for ultra and getting an outcome on
                    // standard leaves the settings unchanged.
                    if (lastUpdate != null && lastUpdate.Kind != UpdateKind.Failed && lastUpdate.Tier == tier)
                    {
                        updater.Tier = settings.Quality = tier;
                        settings.Save();
                    }
                    return switched;
                case "check": return Props(await updater.CheckAsync(default(CancellationToken)));
                case "tiers":
                    // Builds one row per tier status. chosen marks the updater's current tier, and
                    // missing is null when nothing is left to download.
                    return updater.TierStatuses().Select(t => (object)new Dictionary<string, object>
                    {
                        ["id"] = t.Id, ["name"] = Tiers.Name(t.Id), ["available"] = t.Available, ["installed"] = t.Installed,
                        ["size"] = Format.Bytes(t.Total), ["missing"] = t.Missing > 0 ? Format.Bytes(t.Missing) : null, ["chosen"] = t.Id == updater.Tier
                    }).ToList();
                case "clear_cache":
                    // Refused during an update or a game. Afterwards the file server is detached,
                    // so it serves nothing from the emptied cache.
                    if (updating || Playing) return Busy();
                    long freed = cache.Clear();
                    files.Use(null);
                    return new Dictionary<string, object> { ["ok"] = true, ["freed"] = Format.Bytes(freed) };
                case "music":
                    settings.MusicLast = JsonExt.Str(m, "track");
                    settings.Save();
                    return Ok();
                case "play": return await PlayAsync(m);
                case "game_failed": return await GameFailedAsync(JsonExt.Str(m, "reason"));
            }
            Log.Warn("orden desconocida de la página: " + cmd);
            return new Dictionary<string, object> { ["ok"] = false, ["error"] = "unknown", ["message"] = Texts.Generic };
        }

        /// <summary>
        /// Returns the whole state the page needs on load or after a language change: versions,
        /// languages with their names and flags, translated texts, whether Google sign-in is
        /// offered, and the last failed install, fallback and update outcome.
        /// </summary>
        private Dictionary<string, object> Init()
        {
            return new Dictionary<string, object>
            {
                ["version"] = LauncherConfig.LauncherVersion,
                ["language"] = I18n.Language,
                ["languages"] = I18n.Available.Select(t => (object)new Dictionary<string, object>
                    { ["tag"] = t, ["name"] = Languages.Get(t).Name, ["flag"] = Languages.Get(t).Flag }).ToList(),
                ["texts"] = I18n.Texts(),
                ["google"] = config.GoogleEnabled,
                ["update_failed"] = updateFailed,
                ["fallback"] = Props(fallback),
                ["update"] = Props(lastUpdate),
                ["settings"] = new Dictionary<string, object> { ["quality"] = settings.Quality, ["music_last"] = settings.MusicLast }
            };
        }

        // ================================================================= el juego ====

        private Dictionary<string, object> Busy()
        {
            return new Dictionary<string, object> { ["ok"] = false, ["error"] = "busy", ["message"] = I18n.T("ui.busy") };
        }

        /// <summary>Un objeto del núcleo (el resultado de una actualización) como diccionario para la página.</summary>
        private static Dictionary<string, object> Props(object o)
        {
            // Reflects every public property into a name-to-value map. TierFallback values are
            // expanded recursively, and other nested values are passed as they are. A null input
            // gives a null output, which is why fallback and update are null in init before
            // anything has happened.
            return o?.GetType().GetProperties().ToDictionary(p => p.Name, p =>
                p.PropertyType == typeof(TierFallback) ? Props(p.GetValue(o)) : p.GetValue(o));
        }

        /// <summary>Actualizar, reparar o cambiar de calidad, una cosa a la vez, con el progreso para la página. Si
        /// hay un launcher nuevo listo, se instala y el launcher se cierra.</summary>
        private async Task<object> UpdateAsync(Func<IProgress<UpdateProgress>, Task<UpdateOutcome>> run)
        {
            // The check and the flag are set before the first await. A command that arrives while
            // the run is in progress sees updating and gets busy.
            if (updating || Playing) return Busy();
            updating = true;
            bool finished = false;
            try
            {
                // Progress<T> encola cada aviso; uno que llega después del resultado no debe taparlo.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    if (finished) return;
                    var e = Props(p);
                    e["event"] = "progress";
                    Post(e);
                });
                lastUpdate = await run(progress);
            }
            finally
            {
                updating = false;
                // finished is set even when run throws, so a queued progress report never posts
                // after an exception either; the exception itself reaches OnWebMessage.
                finished = true;
            }
            Log.Info("actualización: " + lastUpdate.Kind + (lastUpdate.Message != null ? " (" + lastUpdate.Message + ")" : ""));
            // The file server is repointed at whatever the cache now records as current, whether
            // or not the run succeeded.
            files.Use(cache.LoadCurrent());
            // The install is queued with BeginInvoke instead of running inside this call. Smoke
            // runs never install.
            if (lastUpdate.Kind == UpdateKind.SelfUpdateReady && config.SmokeDir == null) BeginInvoke((Action)InstallLauncher);
            return Props(lastUpdate);
        }

        /// <summary>Deja update.json y arranca el instalador del launcher nuevo, que lo vuelve a abrir.</summary>
        private void InstallLauncher()
        {
            try
            {
                // update.json is written before the installer starts, so the launcher that is
                // opened again can read which version was being installed.
                File.WriteAllText(paths.UpdateStepsFile, Json.Serialize(new Dictionary<string, object>
                { ["version"] = lastUpdate.NewVersion, ["steps"] = lastUpdate.Steps }));
                System.Diagnostics.Process.Start(Updater.InstallerStartInfo(lastUpdate.InstallerPath, lastUpdate.Steps));
                Log.Info("autoactualización: se instala la " + lastUpdate.NewVersion + " y el launcher se cierra");
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("autoactualización: el instalador no arrancó", ex);
                Post(new Dictionary<string, object> { ["event"] = "toast", ["message"] = I18n.T("native.update_prepare") });
            }
        }

        /// <summary>Jugar: el ticket del servidor y la build actual, en esta misma ventana, con sus archivos
        /// servidos desde la caché.</summary>
        private async Task<object> PlayAsync(Dictionary<string, object> m)
        {
            if (updating) return Busy();
            // A launcher marked too old by the last update can't play, and the message from that
            // outcome is returned.
            if (lastUpdate != null && lastUpdate.LauncherTooOld)
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = "too_old", ["message"] = lastUpdate.Message };
            InstalledBuild build = cache.LoadCurrent();
            // The build must be complete in the cache before the server is asked for a ticket.
            if (!cache.IsComplete(build))
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = "no_game", ["message"] = I18n.T("ui.no_game") };
            var ticket = await controller.PlayAsync();
            // A ticket without ok true goes back to the page unchanged.
            if (!JsonExt.Bool(ticket, "ok", false)) return ticket;

            CoreWebView2 core = web.CoreWebView2;
            files.Use(build);
            if (!filtering)
            {
                // Intercepts every request of any resource type under the server's /play/ path, so
                // OnWebResourceRequested can answer it from the cache.
                core.AddWebResourceRequestedFilter(new Uri(config.Server, "/play/") + "*", CoreWebView2WebResourceContext.All);
                filtering = true;
            }
            string loading = LoadingScreen.Script(uiDir);
            // The loading-screen and music scripts run in every document created from now on,
            // including the game page. Either one is skipped when its script is null.
            if (loading != null) await core.AddScriptToExecuteOnDocumentCreatedAsync(loading);
            // Position and length arrive in milliseconds and are passed as seconds with a
            // timestamp. For example, 90500 ms becomes 90.5 s, and a missing position defaults to
            // -1000 ms, which is -1 s.
            string music = LauncherMusic.Script(LauncherMusic.Value(JsonExt.Str(m, "track"), JsonExt.Long(m, "position_ms", -1000) / 1000.0,
                JsonExt.Long(m, "length_ms", 0) / 1000.0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), Guid.NewGuid().ToString("N"));
            if (music != null) await core.AddScriptToExecuteOnDocumentCreatedAsync(music);
            Playing = true;
            // index.html is resolved against the build's base, so a base that doesn't end in a
            // slash has its last segment replaced. The token and name are URL-escaped, and the
            // game's language code is appended.
            string url = new Uri(new Uri(build.Base), "index.html").AbsoluteUri + "?token=" + Uri.EscapeDataString((string)ticket["token"])
                + "&name=" + Uri.EscapeDataString((string)ticket["name"]) + "&lang=" + Languages.Get(I18n.Language).Game;
            Log.Info("a jugar: build " + GameCache.Short(build.Build) + " (" + build.Tier + ")");
            core.Navigate(url);
            return ticket;
        }

        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Requests the file server doesn't answer (null) go to the network as usual. Answered
            // requests get status 200 with the cached body and headers.
            CachedResponse r = files.TryServe(e.Request.Method, e.Request.Uri);
            if (r != null) e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(r.Body, 200, "OK", r.Headers);
        }

        /// <summary>El juego no arrancó con una calidad alta: se vuelve a la estándar y la página dice por qué.</summary>
        private async Task<object> GameFailedAsync(string reason)
        {
            InstalledBuild failed = cache.LoadCurrent();
            Log.Warn("el juego falló (" + reason + ") con la build " + GameCache.Short(failed?.Build) + " (" + failed?.Tier + ")");
            // Only a non-standard build triggers a fallback. With no build, or with a standard
            // one, the failure is only logged and ok is returned.
            if (failed == null || Tiers.IsStandard(failed.Tier)) return Ok();
            // Cleared first because UpdateAsync refuses to run while a game is on.
            Playing = false;
            var outcome = await UpdateAsync(p => updater.FallBackAsync(failed, reason, p, default(CancellationToken)));
            // Read from lastUpdate, which UpdateAsync has just set. It is kept for the init call
            // of the reloaded launcher page.
            fallback = lastUpdate.TierFallback;
            // Takes the WebView from the game back to the launcher page.
            web.CoreWebView2.Navigate(new Uri(Path.Combine(uiDir, "index.html")).AbsoluteUri);
            return outcome;
        }

        // ===================================================================== smoke ====

        /// <summary>--smoke: guarda una foto de la página y el resultado, y cierra con 0 o 1.</summary>
        private async Task SmokeAsync(bool ok, string why)
        {
            // Set first, so neither the watchdog nor a later update result starts a second write.
            smokeStarted = true;
            // page is true if any update result arrived or if the run passed. This separates a
            // page that never loaded from one that loaded and then failed.
            var result = new Dictionary<string, object> { ["ok"] = ok, ["page"] = lastUpdate != null || ok, ["update"] = Props(lastUpdate),
                ["version"] = LauncherConfig.LauncherVersion, ["language"] = I18n.Language };
            if (why != null) result["error"] = why;
            try
            {
                Directory.CreateDirectory(config.SmokeDir);
                // The screenshot is taken only if WebView2 has started.
                if (web.CoreWebView2 != null)
                    using (var png = File.Create(Path.Combine(config.SmokeDir, "smoke.png")))
                        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                File.WriteAllText(Path.Combine(config.SmokeDir, "smoke.json"), Json.Serialize(result));
            }
            catch (Exception ex)
            {
                Log.Error("smoke: no se pudo guardar el resultado", ex);
                // Failing to save the result fails the run even when the check itself passed.
                ok = false;
            }
            Log.Info("smoke " + (ok ? "correcto" : "fallido: " + why));
            Program.ExitCode = ok ? 0 : 1;
            Close();
        }
    }
}
