using System;
using System.Linq;
using System.Net;

namespace MiroRel.Core
{
    /// <summary>Qué direcciones son archivos del juego: las de la carpeta /play/ del servidor. Una calidad
    /// que no es la estándar vive en /play/&lt;calidad&gt;/.</summary>
    public sealed class GameUrlPolicy
    {
        private readonly Uri play;

        public GameUrlPolicy(Uri server)
        {
            play = new Uri(server, "/play/");
        }

        /// <summary>La ruta del archivo dentro de su build, como la lista el manifiesto (lo contrario de
        /// GameCache.FileUrl).</summary>
        public bool TryGetPlayPath(string url, out string relPath)
        {
            relPath = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)
                || Uri.Compare(u, play, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0
                || !u.AbsolutePath.StartsWith(play.AbsolutePath, StringComparison.Ordinal))
                return false;
            string[] parts = u.AbsolutePath.Substring(play.AbsolutePath.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length > 1 && Tiers.Normalize(parts[0]) == parts[0] && !Tiers.IsStandard(parts[0]))
                parts = parts.Skip(1).ToArray();
            string rel = string.Join("/", parts);
            if (!ManifestPath.IsSafe(rel)) return false;
            relPath = rel;
            return true;
        }

        /// <summary>El host hermano del servidor con otra primera etiqueta ("" la quita: app.sitio.example
        /// da sitio.example). null para una IP, un nombre local o un dominio sin subdominio.</summary>
        public static string SiblingHost(Uri server, string label)
        {
            if (server == null || server.HostNameType != UriHostNameType.Dns || LauncherConfig.IsLoopback(server)) return null;
            string[] labels = server.IdnHost.Split('.');
            if (labels.Length < 3) return null;
            string rest = string.Join(".", labels.Skip(1));
            return string.IsNullOrEmpty(label) ? rest : label + "." + rest;
        }
    }
}
