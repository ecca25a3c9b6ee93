/*
 * Starts the launcher and decides how the process exits. Main reads the command line and config,
 * sets quiet or off-screen mode, picks the data folder and language, and checks that the data
 * folder and the UI files exist. It then claims a named mutex scoped to that data folder. A second
 * copy posts a registered "show me" message to the running window and exits with 0. The first copy
 * installs exception logging, requires the WebView2 runtime, and runs MainForm until it closes,
 * then returns ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MiroRel.Core;
using Microsoft.Web.WebView2.Core;
using WinFormsApp = System.Windows.Forms.Application;

namespace MiroRel
{
    /// <summary>
    /// BR-Legends: ventana propia con WebView2 (Edge del sistema) que muestra la
    /// pagina del launcher.
    /// </summary>
    internal static class Program
    {
        public const string MutexName = "MiroRelLauncher";
        public const string WebView2Download = "https://developer.microsoft.com/microsoft-edge/webview2/";

        /// <summary>
        /// Returned by Main after the message loop ends; it stays 0 unless other code assigns it.
        /// </summary>
        public static int ExitCode;

        [STAThread]
        private static int Main(string[] args)
        {
            LauncherConfig pre = LauncherConfig.Load(LauncherConfig.ExeDirectory, args);
            // Quiet mode is on when either a smoke directory or the quiet flag is given, and quiet
            // mode always implies the off-screen window.
            Native.QuietMode = pre.SmokeDir != null || pre.Quiet;
            // La ventana nace lejos de la pantalla (pruebas sin molestar).
            if (Native.QuietMode || pre.Offscreen) Native.UseOffscreen();
            AppPaths paths = new AppPaths(pre.DataDir);

            // Legacy data is migrated only when no data folder was given; with a custom folder
            // legacyNote stays null and nothing is logged for it.
            string legacyNote = pre.DataDir == null ? paths.MigrateLegacy(null) : null;

            LauncherSettings settings = LauncherSettings.Load(paths.SettingsFile);
            string uiDir = Path.Combine(LauncherConfig.ExeDirectory, "ui");
            // Dictionaries load before the data folder is created, so even the failure dialog
            // below is localized. The language comes from the saved setting first, then the
            // language option, then the Windows UI culture.
            I18n.Load(I18n.DirectoryOf(uiDir));
            I18n.Use(settings.Language ?? pre.Language ?? Languages.FromCulture(CultureInfo.CurrentUICulture));
            try
            {
                paths.EnsureCreated();
            }
            catch (Exception ex)
            {
                // Logging has not started yet, so this failure is shown only in a dialog and the
                // process exits with code 1.
                Native.Ask(null,
                    I18n.T("native.data_folder") + "\n" + paths.Root + "\n\n" + ex.Message,
                    MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.None);
                return 1;
            }

            // Logging starts only after EnsureCreated has succeeded; every earlier failure is
            // reported by dialog.
            Log.Init(paths.LogsDir);
            Log.Info("BR-Legends " + LauncherConfig.LauncherVersion + " inicia; servidor " + pre.Server
                + (pre.DataDir != null ? "; datos en " + paths.Root : "")
                + (pre.SmokeDir != null ? "; modo smoke" : pre.Quiet ? "; modo silencioso (--quiet)" : ""));
            Log.Info("idioma " + I18n.Language
                + (settings.Language != null ? " (elegido)" : pre.Language != null ? " (--lang)" : " (de Windows: " + CultureInfo.CurrentUICulture.Name + ")")
                + "; diccionarios: " + string.Join(", ", I18n.Available));
            if (legacyNote != null) Log.Info(legacyNote);
            if (Native.OffscreenShift != 0) Log.Info("ventana fuera de la pantalla (prueba): "
                + Native.OffscreenShift + " px a la izquierda de los monitores, sin botón en la barra de tareas");
            foreach (string w in pre.Warnings) Log.Warn(w);

            string localUiFile;
            // A missing page file ends startup with code 3. The user is offered the site from the
            // config to reinstall.
            if (!UiPresent(out localUiFile))
            {
                Log.Error("falta la página del launcher (" + localUiFile + "): hay que volver a instalarlo");
                string site = pre.Site.ToString();
                if (Native.Ask(null, BrokenInstallText(I18n.Language, site), MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error, DialogResult.No) == DialogResult.Yes)
                    Native.OpenExternal(site);
                return 3;
            }

            // Limpieza de claves de versiones anteriores en settings.json.
            if (settings.HadLegacyKeys)
            {
                // Saving rewrites settings.json without the legacy keys. An IO or permission error
                // only logs a warning and startup goes on.
                try
                {
                    settings.Save();
                    Log.Info("settings.json: se quitó \"on_play\" (desde la 1.0.3 el juego corre dentro de la ventana del launcher)");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("settings.json: no se pudo quitar \"on_play\" (" + ex.Message + "); se ignora");
                }
            }

            // Both the mutex name and the window message name come from the paths, so two
            // launchers with different data folders can run side by side.
            string mutexName = SingleInstance.MutexName(paths);
            MainForm.ShowMeMessage = Native.RegisterWindowMessage(SingleInstance.MessageName(paths));
            // initiallyOwned is true, so first reports whether this process created the mutex. If
            // another process already holds it, first is false.
            using (Mutex mutex = new Mutex(true, mutexName, out bool first))
            {
                if (!first)
                {
                    IList<IntPtr> existing = Native.FindInstance(MainForm.ShowMeMessage);
                    Log.Info("ya hay un launcher abierto con esta carpeta de datos (" + mutexName + "): "
                        + (existing.Count > 0
                            ? "se le pide que se muestre (proceso " + Native.ProcessOf(existing[0]) + ")"
                            : (paths.IsDefault ? "se avisa a un launcher de antes de la 1.0.4"
                                               : "su ventana todavía no existe")));
                    // A zero message id means registration failed, so nothing is posted. The
                    // process still exits with 0.
                    if (MainForm.ShowMeMessage != 0)
                    {
                        // El permiso para pasar al frente se da a cualquier proceso.
                        if (!Native.QuietMode) Native.AllowSetForegroundWindow(-1);
                        foreach (IntPtr hWnd in existing)
                            Native.PostMessage(hWnd, MainForm.ShowMeMessage, IntPtr.Zero, IntPtr.Zero);
                        if (existing.Count == 0 && paths.IsDefault)
                            // Un launcher anterior a la 1.0.4 (que no comprueba el mutex) todavia no
                            // creo su ventana: lo que no exista no se recibe, asi que se avisa a
                            // todas las ventanas que lo reconozcan. Con carpeta propia no va: por el
                            // mensaje no hay forma de saber de que carpeta es una ventana.
                            Native.PostMessage(Native.HWND_BROADCAST, MainForm.ShowMeMessage,
                                IntPtr.Zero, IntPtr.Zero);
                    }
                    return 0;
                }

                // These calls must come before any form or control is created, which is why they
                // follow the single-instance check and precede MainForm.
                WinFormsApp.EnableVisualStyles();
                WinFormsApp.SetCompatibleTextRenderingDefault(false);
                // With CatchException, an exception on the UI thread goes to the ThreadException
                // handler, which logs it, and the message loop keeps running. Exceptions on other
                // threads reach the AppDomain handler, where they are only logged.
                WinFormsApp.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                WinFormsApp.ThreadException += delegate(Object s, ThreadExceptionEventArgs e)
                    { Log.Error("excepción en la ventana", e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(Object s, UnhandledExceptionEventArgs e)
                    { Log.Error("excepción no controlada: " + e.ExceptionObject); };

                // A missing runtime ends startup with code 1 before any window exists.
                if (!CheckWebView2()) return 1;

                WinFormsApp.Run(new MainForm(pre, paths, settings));
                // Keeps the mutex reachable until Run returns, so the single-instance claim holds
                // for the whole life of the window.
                GC.KeepAlive(mutex);
            }
            Log.Info("el launcher se cierra (código " + ExitCode + ")");
            return ExitCode;
        }

        /// <summary>¿Hay un Edge WebView2 Runtime? El launcher avisa si no.</summary>
        private static bool CheckWebView2()
        {
            string version = null;
            // The runtime is treated as present only when this returns a non-empty version. A
            // missing runtime throws and is handled silently. Any other exception is logged as a
            // warning, and both cases fall through to the prompt.
            try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException) { /* no esta */ }
            catch (Exception ex) { Log.Warn("WebView2: " + ex.Message); }
            if (!String.IsNullOrEmpty(version))
            {
                Log.Info("WebView2 " + version);
                return true;
            }
            Log.Error("no está instalado Microsoft Edge WebView2");
            // Answering Yes opens the WebView2 download page in the external browser. The result
            // is false either way.
            if (Native.Ask(null, I18n.T("native.webview_missing"), MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning, DialogResult.No) == DialogResult.Yes)
                Native.OpenExternal(WebView2Download);
            return false;
        }

        /// <summary>La pagina del launcher vive en ui\ junto al exe; sin ella no hay nada que mostrar.</summary>
        private static bool UiPresent(out string missing)
        {
            string dir = Path.Combine(LauncherConfig.ExeDirectory, "ui");
            // Files are checked in this order and only the first missing one is reported. For
            // example, if app.js is absent, missing becomes "ui\app.js" even when app.css is also
            // gone.
            foreach (string f in new string[] { "index.html", "app.js", "app.css", Path.Combine("i18n", "es.json") })
            {
                if (File.Exists(Path.Combine(dir, f))) continue;
                missing = Path.Combine("ui", f);
                return false;
            }
            missing = null;
            return true;
        }

        /// <summary>
        /// Picks a message template by language code and puts the site into {0}. Any code not
        /// listed, including Spanish, falls to the default template.
        /// </summary>
        private static string BrokenInstallText(string lang, string site)
        {
            string format;
            switch (lang)
            {
                case "en":
                    format = "Some of Buddy Rush Adventure's files are missing, so it cannot open.\n\n"
                        + "Install it again from {0} (your account and your progress are safe on the server).\n\n"
                        + "Open the page now?";
                    break;
                case "pt":
                    format = "Faltam arquivos do Buddy Rush Adventure, por isso ele não abre.\n\n"
                        + "Instale-o de novo pelo {0} (sua conta e seu progresso estão seguros no servidor).\n\n"
                        + "Abrir a página agora?";
                    break;
                case "fr":
                    format = "Des fichiers de Buddy Rush Adventure manquent : il ne peut pas s’ouvrir.\n\n"
                        + "Réinstallez-le depuis {0} (votre compte et votre progression sont en sécurité sur le serveur).\n\n"
                        + "Ouvrir la page maintenant ?";
                    break;
                case "tr":
                    format = "Buddy Rush Adventure'ın bazı dosyaları eksik, bu yüzden açılamıyor.\n\n"
                        + "Onu {0} adresinden yeniden kur (hesabın ve ilerlemen sunucuda güvende).\n\n"
                        + "Sayfa şimdi açılsın mı?";
                    break;
                case "ko":
                    format = "Buddy Rush Adventure 파일 일부가 없어서 실행할 수 없어요.\n\n"
                        + "{0}에서 다시 설치해 주세요(계정과 진행 상황은 서버에 안전하게 있어요).\n\n"
                        + "지금 페이지를 열까요?";
                    break;
                case "ja":
                    format = "Buddy Rush Adventure のファイルの一部が見つからないため、起動できません。\n\n"
                        + "{0} からもう一度インストールしてください（アカウントと進行状況はサーバーに保存されています）。\n\n"
                        + "今すぐページを開きますか？";
                    break;
                case "zh-Hans":
                    format = "Buddy Rush Adventure 缺少部分文件，无法打开。\n\n"
                        + "请从 {0} 重新安装（你的账号和进度都安全地保存在服务器上）。\n\n"
                        + "现在打开页面吗？";
                    break;
                case "zh-Hant":
                    format = "Buddy Rush Adventure 缺少部分檔案，無法開啟。\n\n"
                        + "請從 {0} 重新安裝（你的帳號和進度都安全地保存在伺服器上）。\n\n"
                        + "現在開啟頁面嗎？";
                    break;
                default:
                    format = "Faltan archivos de Buddy Rush Adventure y no puede abrir.\n\n"
                        + "Vuelve a instalarlo desde {0} (tu cuenta y tu progreso están a salvo en el servidor).\n\n"
                        + "¿Abrir la página ahora?";
                    break;
            }
            // The invariant culture keeps the formatting the same whatever the current culture is.
            // For example, with lang "en" and site S, the second paragraph reads "Install it again
            // from S ...".
            return String.Format(CultureInfo.InvariantCulture, format, site);
        }
    }
}
