/*
 * Appends timestamped, level-tagged lines to a file for the current local day in the folder given
 * to Init, passing every message through Redact first. Until Init sets the folder, Write silently
 * drops lines. One lock guards the folder field and the appends; Init also deletes launcher-*.log
 * files last written more than KeepDays days ago.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MiroRel.Core
{
    /// <summary>
    /// Registro del lanzador: un fichero por día (launcher-aaaammdd.log) en la carpeta dada a Init, con los secretos
    /// redactados en cada línea.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serializes Init and Write so lines from several threads do not interleave in the file.
        /// </summary>
        private static readonly object Gate = new object();
        private static string dir;
        private const int KeepDays = 14;

        /// <summary>
        /// Masks the value of a quoted JSON field with one of these names while keeping the key and
        /// colon: {"password": "abc"} becomes {"password": "***"}.
        /// </summary>
        private static readonly Regex SecretField = new Regex(
            "(\"(?:password|code|session|token|id_token|access_token|refresh_token|code_verifier"
            + "|client_secret|pending)\"\\s*:\\s*)\"[^\"]*\"", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Bearer = new Regex(
            @"(Bearer\s+)[A-Za-z0-9._~+/=-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Masks query parameters with these names: "?code=xyz&amp;x=1" becomes
        /// "?code=***&amp;x=1".
        /// </summary>
        private static readonly Regex QuerySecret = new Regex(
            @"([?&](?:code|token|id_token|access_token|code_verifier|state|client_secret)=)[^&\s]+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Carpeta de los registros actual; null si no se ha inicializado el registro.</summary>
        public static string Directory { get { return dir; } }

        /// <summary>
        /// Fija la carpeta de destino y borra los registros más viejos de KeepDays días.
        /// </summary>
        public static void Init(string logsDir)
        {
            lock (Gate)
            {
                dir = logsDir;
                try
                {
                    // Errors while creating the folder or deleting old files are ignored, so Init
                    // never throws.
                    System.IO.Directory.CreateDirectory(dir);
                    foreach (var f in System.IO.Directory.GetFiles(dir, "launcher-*.log"))
                    {
                        // Age is judged by last write time in UTC: with KeepDays 14, a file last
                        // written 15 days ago is deleted.
                        if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-KeepDays))
                        {
                            File.Delete(f);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Redacta contraseñas, sesiones, pending, tokens, codes y bearers.</summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Each pattern is applied in turn on the output of the previous one.
            text = SecretField.Replace(text, "$1\"***\"");
            text = Bearer.Replace(text, "$1***");
            text = QuerySecret.Replace(text, "$1***");
            return text;
        }

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message + ": " + ex);
        }

        private static void Write(string level, string message)
        {
            // The line is stamped and redacted outside the lock, so only the file append holds it.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
                     + " " + level + " " + Redact(message);
            lock (Gate)
            {
                if (dir == null)
                {
                    return;
                }
                // The file name comes from the local date at write time, so writes switch to a new
                // file after midnight.
                var file = Path.Combine(dir, "launcher-"
                    + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log");
                // Un reintento corto si el fichero está ocupado.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        File.AppendAllText(file, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
                        return;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(15);
                    }
                    catch (Exception)
                    {
                        // Any other error abandons the line at once, so logging never throws to
                        // the caller.
                        return;
                    }
                }
            }
        }
    }
}
