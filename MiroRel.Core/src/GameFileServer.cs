using System;
using System.IO;
using System.IO.Compression;

namespace MiroRel.Core
{
    /// <summary>Sirve desde la caché los ficheros que pide el juego. Lo que no
    /// puede servir se deja para la red.</summary>
    public sealed class GameFileServer
    {
        private readonly GameCache cache;
        /// <summary>
        /// Use can replace the build while requests are being served, so each method reads it into
        /// a local once and works with that one build throughout.
        /// </summary>
        private volatile InstalledBuild build;
        /// <summary>La build anterior, que sigue atendiendo los archivos de la
        /// página que cargó con ella hasta que DocumentStarted la retira.</summary>
        private volatile InstalledBuild prior;
        /// <summary>
        /// The build that was current when the page started loading. It starts out equal to the
        /// constructor's build.
        /// </summary>
        private volatile InstalledBuild document;
        private readonly GameUrlPolicy policy;
        private bool warnedBrotli;

        public GameFileServer(GameCache cache, InstalledBuild build, GameUrlPolicy policy)
        {
            this.cache = cache;
            this.build = build;
            document = build;
            this.policy = policy;
        }

        public InstalledBuild Build { get { return build; } }
        public InstalledBuild Prior { get { return prior; } }
        public InstalledBuild Document { get { return document; } }
        /// <summary>Peticiones atendidas desde un build distinto al actual.</summary>
        public int FromOtherBuild { get; private set; }

        /// <summary>La build que responde los pedidos a partir de ahora. Si cambia,
        /// la que había pasa a prior.</summary>
        public void Use(InstalledBuild next)
        {
            InstalledBuild current = build;
            // Only a change of build id moves the old build to prior. Reinstalling the same id, or
            // passing null, leaves prior as it was.
            if (current != null && next != null && !string.Equals(current.Build, next.Build, StringComparison.Ordinal))
                prior = current;
            build = next;
        }

        /// <summary>La página empieza a cargar con la build actual, que pasa a ser
        /// la del documento. Con settled se retira prior. Devuelve la build
        /// actual.</summary>
        public InstalledBuild DocumentStarted(bool settled)
        {
            InstalledBuild current = build;
            document = current;
            // Without settled, prior keeps answering for files the page loaded with it.
            if (settled) prior = null;
            return current;
        }

        /// <summary>La build cuyo manifiesto lista un archivo, con sus ficheros.</summary>
        private InstalledBuild Owner(string rel, out GameFile f)
        {
            InstalledBuild current = build;
            if (current != null && current.Files.TryGetValue(rel, out f)) return current;
            // Lookup order is current, then document, then prior. A build already checked as
            // current is skipped, and document and prior may be the same build.
            foreach (InstalledBuild b in new InstalledBuild[] { document, prior })
                if (b != null && b != current && b.Files.TryGetValue(rel, out f)) return b;
            f = null;
            return null;
        }

        /// <summary>Atiende la petición desde el disco si ese archivo vale: tiene que
        /// estar en el build actual, el del documento o el anterior, no venir en
        /// brotli y estar en la caché con el tamaño que dice el manifiesto. null
        /// significa «deja que vaya por la red», sin contarlo como error.</summary>
        public CachedResponse TryServe(string method, string url)
        {
            InstalledBuild current = build;
            // With no build nothing can be served. Only GET is answered from disk, and everything
            // else goes to the network.
            if (current == null || !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)) return null;
            string rel;
            if (!policy.TryGetPlayPath(url, out rel)) return null;

            InstalledBuild owner;
            GameFile f;
            owner = Owner(rel, out f);
            if (owner == null) return null;
            if (owner != current)
            {
                FromOtherBuild++;
                Log.Info("caché: " + rel + " de la build " + GameCache.Short(owner.Build) + " (" + Tiers.OrStandard(owner.Tier) + "), la que cargaba la página al cambiar la calidad");
            }

            string contentType, encoding;
            MimeTypes.ForPath(rel, out contentType, out encoding);
            if (encoding == "br")
            {
                // Brotli no se descomprime aquí: esos archivos van por la red.
                if (!warnedBrotli)
                {
                    warnedBrotli = true;
                    Log.Warn("archivos .br: el launcher no los descomprime, van por la red (" + rel + ")");
                }
                return null;
            }

            string dest = cache.ObjectPath(f.Sha256);
            FileStream file;
            try
            {
                // FileShare.Delete lets the cache remove or replace the object while this response
                // is still being read.
                file = new FileStream(dest, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("caché: " + rel + " no se pudo abrir (" + ex.GetType().Name + "), va por la red");
                return null;
            }
            // f.Size is the size of the stored file as the manifest lists it, compressed or not.
            // Any mismatch sends the request to the network.
            if (file.Length != f.Size)
            {
                file.Dispose();
                Log.Warn("caché: " + rel + " tiene otro tamaño, va por la red");
                return null;
            }

            string headers = "Content-Type: " + contentType + "\r\nCache-Control: no-store\r\nX-BRL-Cache: hit";
            var resp = new CachedResponse { RelPath = rel, Build = owner.Build };
            Stream body = file;
            if (encoding == "gzip")
            {
                // Los ficheros gzip se descomprimen sobre la marcha.
                body = new GZipStream(file, CompressionMode.Decompress, leaveOpen: false);
                // The decompressed length is not known here, so neither Length nor Content-Length
                // is set.
                resp.Decompressed = true;
            }
            else if (IsUnityWeb(rel) && TryGzipSize(file, out long inner))
            {
                // Un .unityweb sin codificación declarada que en realidad es gzip
                // se sirve descomprimido, con el tamaño que indica su cola.
                body = new GZipStream(file, CompressionMode.Decompress, leaveOpen: false);
                // Length and Content-Length come from the gzip trailer. TryGzipSize has already
                // moved the file back to position 0 for the decompressor.
                resp.Decompressed = true;
                resp.Length = inner;
                headers += "\r\nContent-Length: " + inner + "\r\nX-BRL-Decompressed: gzip";
            }
            else
            {
                resp.Length = f.Size;     // el fichero guardado, tal como lo recibe el cliente
                headers += "\r\nContent-Length: " + f.Size;
            }
            resp.Body = body;
            resp.Headers = headers;
            return resp;
        }

        private static bool IsUnityWeb(string rel)
        {
            return rel.EndsWith(".unityweb", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Si el flujo empieza por la cabecera gzip (1F 8B 08), devuelve
        /// el tamaño sin comprimir que guardan sus últimos 4 bytes (ISIZE). El
        /// flujo vuelve a la posición 0.</summary>
        public static bool TryGzipSize(Stream s, out long size)
        {
            size = -1;
            // 18 bytes is the 10-byte gzip header plus the 8-byte trailer (CRC32 then ISIZE).
            if (!s.CanSeek || s.Length < 18) return false;
            var m = new byte[3];
            s.Position = 0;
            if (ReadFull(s, m, 3) != 3 || m[0] != 0x1F || m[1] != 0x8B || m[2] != 8) { s.Position = 0; return false; }
            var tail = new byte[4];
            s.Position = s.Length - 4;
            int n = ReadFull(s, tail, 4);
            s.Position = 0;
            if (n != 4) return false;
            // ISIZE is little-endian, so tail bytes 00 10 00 00 give 4096. Shifting as long keeps
            // a top byte of 0x80 or more positive.
            size = tail[0] | (((long)tail[1]) << 8) | (((long)tail[2]) << 16) | (((long)tail[3]) << 24);
            return true;
        }

        /// <summary>Read puede devolver menos de lo pedido aunque quede fichero:
        /// se repite hasta llenar el búfer o llegar al final.</summary>
        private static int ReadFull(Stream s, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                int k = s.Read(buf, total, count - total);
                if (k <= 0) break;
                total += k;
            }
            return total;
        }
    }
}
