using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiroRel.Core
{
    /// <summary>
    /// session.bin: la sesión guardada de cada servidor, cifrada para el usuario actual (DPAPI). Delete olvida la
    /// del último servidor leído o guardado.
    /// </summary>
    public sealed class SessionStore
    {
        /// <summary>
        /// Fixed entropy: data protected with any other value cannot be decrypted, and ReadAll then
        /// treats the file as empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BR-Legends.session");
        private readonly string path;
        private string lastKey;

        public SessionStore(string path)
        {
            this.path = path;
        }

        public SessionData Load(string serverKey)
        {
            // Set even when nothing is stored for this server, so a later Delete targets it.
            lastKey = serverKey;
            var e = JsonExt.Obj(ReadAll(), serverKey);
            string session = JsonExt.Str(e, "session", null);
            if (string.IsNullOrEmpty(session)) return null;
            var d = new SessionData { Server = serverKey, Session = session, Name = JsonExt.Str(e, "name", null), Email = JsonExt.Str(e, "email", null) };
            // If the timestamp is missing or unparsable, SavedUtc is left as default(DateTime).
            DateTime.TryParse(JsonExt.Str(e, "saved", null), null, DateTimeStyles.RoundtripKind, out d.SavedUtc);
            return d;
        }

        public void Save(SessionData data)
        {
            lastKey = data.Server;
            data.SavedUtc = DateTime.UtcNow;
            // forWrite: a read I/O error propagates here instead of letting the write overwrite
            // the other servers' sessions.
            var all = ReadAll(true);
            all[data.Server] = new Dictionary<string, object>
            {
                ["session"] = data.Session, ["name"] = data.Name, ["email"] = data.Email, ["saved"] = data.SavedUtc.ToString("o")
            };
            Write(all);
        }

        public void Delete()
        {
            try
            {
                var all = ReadAll(true);
                // Nothing is written when no server is known yet, or when that server had no entry
                // and others remain. Once no entry is left, the file itself is deleted.
                if (lastKey == null || !all.Remove(lastKey) && all.Count > 0) return;
                if (all.Count == 0) File.Delete(path);
                else Write(all);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                Log.Warn("session.bin no se pudo borrar: " + ex.Message);
            }
        }

        /// <summary>Antes de escribir (forWrite), un session.bin que no se puede leer ahora mismo no pasa por vacío:
        /// se pisarían las sesiones de los demás servidores.</summary>
        private Dictionary<string, object> ReadAll(bool forWrite = false)
        {
            try
            {
                if (File.Exists(path))
                {
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                    var o = Json.TryParseObject(Encoding.UTF8.GetString(plain));
                    if (o != null) return o;
                }
            }
            catch (Exception ex) when (ex is CryptographicException || !forWrite && (ex is IOException || ex is UnauthorizedAccessException))
            {
                Log.Warn("session.bin no se pudo leer: " + ex.Message);
            }
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private void Write(Dictionary<string, object> all)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(all)), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written to a temp file and then swapped in, so session.bin is never left
            // half-written.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
