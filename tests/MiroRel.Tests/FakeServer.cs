/*
 * Stands in for the launcher server as the HttpMessageHandler that ApiClient sends through, so no
 * socket is opened. A POST to a path in Api runs that route with the parsed body and the bearer
 * token. A GET to a path in Files serves the bytes with an ETag, and any other request gets a 404
 * JSON error. Every request is logged first, and Down makes each one fail as a lost network would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiroRel.Core;

namespace MiroRel.Tests
{
    /// <summary>The launcher server as the tests need it: API routes by path, plain files by path, or no network.</summary>
    sealed class FakeServer : HttpMessageHandler
    {
        public static readonly Uri Root = new Uri("http://127.0.0.1:5099/");
        public readonly Dictionary<string, Func<Dictionary<string, object>, string, (int, object)>> Api =
            new Dictionary<string, Func<Dictionary<string, object>, string, (int, object)>>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public bool Down;

        /// <summary>
        /// Each call makes a new, uniquely named directory, so tests never share session or
        /// settings files.
        /// </summary>
        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "mirorel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Client calls this, so the texts the controller returns match the I18n.T values that the
        /// tests compare them with.
        /// </summary>
        public static void UseTexts()
        {
            I18n.Load(I18n.DirectoryOf(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui")));
            I18n.Use("es");
        }

        public ApiClient Client() { UseTexts(); return new ApiClient(Root, "1.0.4", this); }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            string path = req.RequestUri.AbsolutePath;
            // The lock guards against requests arriving at the same time. Logging comes before the
            // Down check, so failed calls are counted too.
            lock (Requests) Requests.Add(req.Method + " " + path);
            if (Down) throw new HttpRequestException("no route to host");
            if (req.Method == HttpMethod.Post && Api.TryGetValue(path, out var route))
            {
                string text = await req.Content.ReadAsStringAsync();
                // JSON bodies are parsed as objects and anything else as form fields, as a token
                // endpoint receives them.
                var body = text.StartsWith("{") ? Json.ParseObject(text)
                    : LoopbackRedirectListener.ParseQuery(text).ToDictionary(kv => kv.Key, kv => (object)kv.Value);
                var (status, reply) = route(body, req.Headers.Authorization?.Parameter);
                // A string reply is sent unchanged, which lets a route return a body that is not
                // JSON; other replies are serialized.
                return new HttpResponseMessage((HttpStatusCode)status)
                { Content = new StringContent(reply as string ?? Json.Serialize(reply), Encoding.UTF8, "application/json") };
            }
            if (req.Method == HttpMethod.Get && Files.TryGetValue(path, out byte[] data))
            {
                // The ETag is the first 16 hex digits of the file's SHA-256 in quotes. A request
                // whose If-None-Match equals it gets 304 with no body.
                string etag = "\"" + Hashing.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(data)).Substring(0, 16) + "\"";
                if (req.Headers.IfNoneMatch.ToString() == etag) return new HttpResponseMessage(HttpStatusCode.NotModified);
                var resp = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
                resp.Headers.ETag = System.Net.Http.Headers.EntityTagHeaderValue.Parse(etag);
                return resp;
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"ok\":false,\"error\":\"not_found\"}") };
        }
    }
}
