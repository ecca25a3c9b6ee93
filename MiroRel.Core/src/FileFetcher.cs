using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>Baja un archivo a destPath (un .part). onBytes recibe lo que llega en cada trozo; quien
    /// llama comprueba el tamaño y el SHA-256 y renombra.</summary>
    public interface IFileFetcher
    {
        /// <summary>
        /// onBytes gets the size of each chunk, not a running total.
        /// </summary>
        Task FetchAsync(Uri url, string destPath, long expectedSize, Action<long> onBytes, CancellationToken ct);
    }

    /// <summary>El IFileFetcher del lanzador, por HTTP. Los archivos se guardan tal como llegan (un .gz sigue
    /// comprimido) y un fallo de la red o del servidor sale como UpdateException.</summary>
    public sealed class HttpFileFetcher : IFileFetcher, IDisposable
    {
        private readonly HttpClient http;

        public HttpFileFetcher(string userAgent, HttpMessageHandler handler = null)
        {
            // There is no client timeout, since game files can be large. A stalled transfer ends
            // only through ct or a network error.
            http = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        public void Dispose() { http.Dispose(); }

        public async Task FetchAsync(Uri url, string destPath, long expectedSize, Action<long> onBytes, CancellationToken ct)
        {
            HttpResponseMessage resp;
            try { resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
            catch (Exception ex) when (IsNetwork(ex, ct)) { throw Offline(url, ex); }
            using (resp)
            {
                // Any non-2xx status becomes an UpdateException of kind "server". The default
                // handler follows redirects before this point.
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warn("descarga " + url + ": HTTP " + (int)resp.StatusCode);
                    throw new UpdateException(I18n.T("native.manifest_http", ("status", (object)(int)resp.StatusCode)), "server");
                }
                // Los errores al escribir el fichero son del disco y salen como IOException.
                using (var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    var buf = new byte[64 * 1024];
                    while (true)
                    {
                        int n;
                        // Only reads are wrapped. Write errors at the next line reach the caller
                        // as plain IOException.
                        try { n = await body.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false); }
                        catch (Exception ex) when (IsNetwork(ex, ct) || ex is IOException) { throw Offline(url, ex); }
                        if (n <= 0) break;
                        await file.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        onBytes?.Invoke(n);
                    }
                }
            }
        }

        private static bool IsNetwork(Exception ex, CancellationToken ct)
        {
            // && binds tighter than ||, so TaskCanceledException counts as network only when ct
            // was not cancelled. A caller's cancellation passes through.
            return ex is HttpRequestException || ex is WebException || ex is TaskCanceledException && !ct.IsCancellationRequested;
        }

        private static UpdateException Offline(Uri url, Exception ex)
        {
            Log.Warn("descarga " + url + ": sin conexión (" + ex.GetType().Name + ": " + ex.Message + ")");
            return new UpdateException(Texts.Network, "offline", ex);
        }
    }
}
