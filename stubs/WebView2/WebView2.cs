// Stand-in for the Microsoft.Web.WebView2 package (Core and WinForms) where the Edge WebView2 runtime does not
// exist: only the members MainForm calls, with the real names and signatures. The page is rendered by Debian's
// chromium in an app window (no frame, tabs or address bar) kept over the control's screen bounds, minimized while
// the form is minimized or hidden, and driven through the DevTools protocol. WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS
// (e.g. --remote-debugging-port=9222) is passed on as the real runtime does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            // Only the extra browser arguments are kept. Language, target version and single
            // sign-on are dropped, while the real options object stores them and hands the
            // language to the runtime.
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string Browser, UserDataFolder, Arguments;

        internal static string FindBrowser(string folder)
        {
            foreach (string dir in (folder != null ? new[] { folder } : new string[0])
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)))
                foreach (string name in new[] { "chromium", "chromium-browser" })
                    if (dir.Length > 0 && File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
            throw new WebView2RuntimeNotFoundException("chromium no está instalado");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            var p = Process.Start(new ProcessStartInfo(FindBrowser(browserExecutableFolder), "--version")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text.Split(' ').FirstOrDefault(w => w.Length > 0 && char.IsDigit(w[0]))?.Trim();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                Browser = FindBrowser(browserExecutableFolder),
                UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-stub"),
                Arguments = options?.AdditionalBrowserArguments + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Nothing here ever reads these settings, so changing them has no effect on chromium. The
        /// real control applies them to the page.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get { return CoreWebView2WebResourceContext.All; } }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2
    {
        // window.chrome.webview in every page, over a DevTools binding.
        private const string Bridge = "(function(){if(window.chrome&&window.chrome.webview)return;var l=[];window.chrome=window.chrome||{};"
            + "window.chrome.webview={postMessage:function(m){__webview2Post(JSON.stringify(m));},"
            + "addEventListener:function(t,f){if(t==='message')l.push(f);},removeEventListener:function(t,f){l=l.filter(function(x){return x!==f;});},"
            + "__dispatch:function(d){l.slice().forEach(function(f){f({data:d});});}};})();";

        private readonly DevTools cdp;
        private readonly SynchronizationContext ui;
        private readonly List<string> filters = new List<string>();
        private object windowId;

        internal CoreWebView2(CoreWebView2Environment env, DevTools cdp, SynchronizationContext ui)
        {
            Environment = env;
            this.cdp = cdp;
            // With no UI context, a plain SynchronizationContext posts the events to thread-pool
            // threads. The real control raises its events on the thread that created it.
            this.ui = ui ?? new SynchronizationContext();
            cdp.Event += OnEvent;
        }

        internal async Task StartAsync()
        {
            await cdp.SendAsync("Page.enable");
            await cdp.SendAsync("Runtime.enable");
            await cdp.SendAsync("Runtime.addBinding", new Dictionary<string, object> { ["name"] = "__webview2Post" });
            await AddScriptToExecuteOnDocumentCreatedAsync(Bridge);
            windowId = (await cdp.SendAsync("Browser.getWindowForTarget"))["windowId"];
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // NavigationStarting is raised synchronously inside Navigate, before anything reaches
            // chromium. The real control raises it later, after Navigate has returned.
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            var _ = cdp.SendAsync("Page.navigate", new Dictionary<string, object> { ["url"] = uri });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            var _ = Evaluate("window.chrome&&chrome.webview&&chrome.webview.__dispatch(" + webMessageAsJson + ")");
        }

        private Task<Dictionary<string, object>> Evaluate(string expression)
        {
            return cdp.SendAsync("Runtime.evaluate", new Dictionary<string, object> { ["expression"] = expression });
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var r = await cdp.SendAsync("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { ["source"] = javaScript });
            return r.TryGetValue("identifier", out object id) ? id as string : null;
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await cdp.SendAsync("Page.captureScreenshot", new Dictionary<string, object>
            { ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
            byte[] png = Convert.FromBase64String((string)r["data"]);
            await imageStream.WriteAsync(png, 0, png.Length);
        }

        /// <summary>
        /// The resource context argument is ignored, and every filter matches all kinds of request.
        /// The real control narrows each filter to the given context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            filters.Add(uri);
            var _ = cdp.SendAsync("Fetch.enable", new Dictionary<string, object>
            { ["patterns"] = filters.Select(f => (object)new Dictionary<string, object> { ["urlPattern"] = f, ["requestStage"] = "Request" }).ToList() });
        }

        internal void Place(Rectangle r, bool hidden)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            var _ = cdp.SendAsync("Browser.setWindowBounds", new Dictionary<string, object> { ["windowId"] = windowId,
                ["bounds"] = hidden ? new Dictionary<string, object> { ["windowState"] = "minimized" } : new Dictionary<string, object>
                { ["windowState"] = "normal", ["left"] = r.Left, ["top"] = r.Top, ["width"] = r.Width, ["height"] = r.Height } });
        }

        private void OnEvent(string method, Dictionary<string, object> p)
        {
            switch (method)
            {
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == "__webview2Post")
                        ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"])), null);
                    break;
                case "Page.frameRequestedNavigation":
                    // A Cancel set by a handler of this event has no effect, since the args are
                    // dropped and chromium goes on navigating. The real control stops a cancelled
                    // navigation.
                    ui.Post(_ => NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = (string)p["url"] }), null);
                    break;
                case "Fetch.requestPaused":
                    ui.Post(_ => { var t = OnRequestAsync(p); }, null);
                    break;
            }
        }

        private async Task OnRequestAsync(Dictionary<string, object> p)
        {
            var req = (Dictionary<string, object>)p["request"];
            var e = new CoreWebView2WebResourceRequestedEventArgs
            { Request = new CoreWebView2WebResourceRequest { Uri = (string)req["url"], Method = (string)req["method"] } };
            WebResourceRequested?.Invoke(this, e);
            if (e.Deferral != null) await e.Deferral.Done.Task;
            var r = e.Response;
            if (r == null)
            {
                await cdp.SendAsync("Fetch.continueRequest", new Dictionary<string, object> { ["requestId"] = p["requestId"] });
                return;
            }
            var body = new MemoryStream();
            if (r.Content != null) using (r.Content) await r.Content.CopyToAsync(body);
            var headers = (r.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(h => h.IndexOf(':') > 0)
                .Select(h => (object)new Dictionary<string, object> { ["name"] = h.Substring(0, h.IndexOf(':')).Trim(), ["value"] = h.Substring(h.IndexOf(':') + 1).Trim() })
                .ToList();
            await cdp.SendAsync("Fetch.fulfillRequest", new Dictionary<string, object>
            {
                ["requestId"] = p["requestId"], ["responseCode"] = r.StatusCode, ["responsePhrase"] = r.ReasonPhrase ?? "OK",
                ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body.ToArray())
            });
        }
    }

    /// <summary>One chromium page over the DevTools protocol.</summary>
    internal sealed class DevTools : IDisposable
    {
        internal static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int nextId;
        private Process browser;

        public event Action<string, Dictionary<string, object>> Event;

        public static async Task<DevTools> StartAsync(CoreWebView2Environment env, Rectangle r)
        {
            // No translate bar over the page, as in the real control.
            string prefs = Path.Combine(env.UserDataFolder, "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            if (!File.Exists(prefs)) File.WriteAllText(prefs, "{\"translate\":{\"enabled\":false}}");
            var psi = new ProcessStartInfo(env.Browser,
                "--test-type --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                + " --remote-debugging-port=0 --window-position=" + r.Left + "," + r.Top
                + " --window-size=" + Math.Max(r.Width, 100) + "," + Math.Max(r.Height, 100)
                + " \"--user-data-dir=" + env.UserDataFolder + "\" " + env.Arguments + " --app=data:text/html,")
            { UseShellExecute = false, RedirectStandardError = true };
            var d = new DevTools { browser = Process.Start(psi) };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => d.Dispose();
            string line, endpoint = null;
            while (endpoint == null && (line = await d.browser.StandardError.ReadLineAsync()) != null)
                if (line.StartsWith("DevTools listening on ", StringComparison.Ordinal)) endpoint = line.Substring(22).Trim();
            if (endpoint == null) throw new WebView2RuntimeNotFoundException("chromium no arrancó");
            var _ = d.browser.StandardError.ReadToEndAsync();
            var root = new Uri(endpoint);
            string list = await new WebClient().DownloadStringTaskAsync("http://" + root.Authority + "/json/list");
            var page = ((object[])Serializer.DeserializeObject(list)).Cast<Dictionary<string, object>>().First(t => (string)t["type"] == "page");
            await d.ws.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
            var __ = d.ReceiveLoopAsync();
            return d;
        }

        public async Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters = null)
        {
            int id = Interlocked.Increment(ref nextId);
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = tcs;
            byte[] data = Encoding.UTF8.GetBytes(Serializer.Serialize(new Dictionary<string, object>
            { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new Dictionary<string, object>() }));
            await sending.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await tcs.Task;
        }

        private async Task ReceiveLoopAsync()
        {
            var buf = new byte[1 << 16];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var o = (Dictionary<string, object>)Serializer.DeserializeObject(Encoding.UTF8.GetString(msg.ToArray()));
                    msg.SetLength(0);
                    if (o.TryGetValue("id", out object id) && pending.TryRemove(Convert.ToInt32(id), out var tcs))
                    {
                        if (o.TryGetValue("error", out object err)) tcs.TrySetException(new InvalidOperationException(Serializer.Serialize(err)));
                        else tcs.TrySetResult(o.TryGetValue("result", out object res) ? (Dictionary<string, object>)res : new Dictionary<string, object>());
                    }
                    else if (o.TryGetValue("method", out object m))
                        Event?.Invoke((string)m, o.TryGetValue("params", out object p) ? (Dictionary<string, object>)p : new Dictionary<string, object>());
                }
            }
            catch (WebSocketException) { }
            foreach (var t in pending.Values) t.TrySetException(new InvalidOperationException("chromium se cerró"));
        }

        public void Dispose()
        {
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch (InvalidOperationException) { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;
    using System.Windows.Forms;

    public class WebView2 : Control
    {
        private DevTools cdp;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // A second call returns at once and ignores the environment it is given. The real
            // control throws when a later call passes a different environment.
            if (CoreWebView2 != null) return;
            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            var ui = SynchronizationContext.Current;
            cdp = await DevTools.StartAsync(environment, RectangleToScreen(ClientRectangle));
            var core = new CoreWebView2(environment, cdp, ui);
            await core.StartAsync();
            CoreWebView2 = core;
            var form = FindForm();
            if (form != null)
            {
                form.Move += (s, e) => Place();
                form.Resize += (s, e) => Place();
                form.VisibleChanged += (s, e) => Place();
            }
            Place();
        }

        /// <summary>The window over the control's place on the screen; minimized while the form is minimized or hidden.</summary>
        private void Place()
        {
            var form = FindForm();
            // The control itself paints nothing of the page. A separate chromium window is moved
            // over the control's screen area instead, while the real control hosts the page inside
            // its own window.
            if (!IsDisposed) CoreWebView2?.Place(RectangleToScreen(ClientRectangle),
                form != null && (form.WindowState == FormWindowState.Minimized || !form.Visible));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Place();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) cdp?.Dispose();
            base.Dispose(disposing);
        }
    }
}
