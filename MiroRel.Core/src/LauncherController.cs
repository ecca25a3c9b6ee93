/*
 * Holds the launcher's sign-in state in memory and turns each window action into a call on
 * ApiClient, returning a string-keyed dictionary built by Ok or Fail that carries "ok" and, on
 * failure, "error" and "message". Password login, email-code verification, password reset and
 * Google sign-in all end in StartSessionAsync, which keeps the session token in a field and in
 * SessionStore and then calls MeAsync to load the account and characters. The session, the account
 * and the pending signup and reset ids are shared fields, so VerifyAsync and ResendAsync work only
 * after LoginAsync asked for a code, and ResetFinishAsync only after ResetStartAsync. RestoreAsync
 * resumes a saved session at startup. Calls that use the session drop it and delete the stored
 * copy when the server reports a bad session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>
    /// El cerebro del lanzador: login, cuenta, nombre, opciones del juego y ticket de arranque, sin nada que ver con
    /// la ventana. La ventana pide cosas a este objeto y pinta el resultado.
    ///
    /// DEVUELVE UN RESULTADO, NO LANZA. Una respuesta no-ok del servidor es un valor de retorno normal
    /// (ok = false, error, message), no una excepción.
    /// </summary>
    public sealed class LauncherController
    {
        private readonly ApiClient api;
        private readonly SessionStore store;
        /// <summary>
        /// Factory called once per Google attempt; when null, GoogleAsync answers "google_off"
        /// without touching the network.
        /// </summary>
        private readonly Func<IGoogleSignIn> google;
        /// <summary>
        /// Passed to the Google sign-in to open its page; a null here is replaced by a do-nothing
        /// action in GoogleAsync.
        /// </summary>
        private readonly Action<string> openBrowser;

        /// <summary>
        /// Read by every session call; null means signed out, and each path that learns the server
        /// rejected it sets it back to null and deletes the stored copy.
        /// </summary>
        private string session;                              // token opaco; se guarda aparte, en SessionStore
        /// <summary>
        /// Last account object the server sent; MeAsync and SetupAsync replace it only when the
        /// reply includes one, so a reply without "account" keeps the previous value.
        /// </summary>
        private Dictionary<string, object> account;
        /// <summary>
        /// Set by LoginAsync when the server asks for an email code; VerifyAsync and ResendAsync
        /// refuse to run while it is null, and a successful verify or ChangeEmail clears it.
        /// </summary>
        private string signupPending;                        // id pendiente de verificación de correo
        private string signupEmail;
        /// <summary>
        /// Set by ResetStartAsync and required by ResetFinishAsync; it is cleared only after a
        /// successful finish, so a wrong code can be retried with the same id.
        /// </summary>
        private string resetPending;
        private string resetEmail;

        public LauncherController(ApiClient api, SessionStore store, Func<IGoogleSignIn> google = null,
                                  Action<string> openBrowser = null)
        {
            this.api = api;
            this.store = store;
            this.google = google;
            this.openBrowser = openBrowser;
        }

        /// <summary>
        /// Signed in means holding a non-empty token; the account may still be unloaded.
        /// </summary>
        public bool HasSession { get { return !string.IsNullOrEmpty(session); } }

        /// <summary>Esquema, host y puerto del servidor: la clave con la que se guarda la sesión.</summary>
        public string ServerKey { get { return api.Server.GetLeftPart(UriPartial.Authority); } }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by the caller show up in
        /// NeedsName and ChosenName.
        /// </summary>
        public Dictionary<string, object> Account { get { return account; } }

        /// <summary>
        /// True only when an account is loaded, it has a "name_chosen" key and that key reads
        /// false: {"name_chosen": false} gives true, while {} or a null account give false.
        /// </summary>
        public bool NeedsName { get { return NameMissing(account); } }

        private static bool NameMissing(Dictionary<string, object> a)
        {
            return a != null && JsonExt.Has(a, "name_chosen") && !JsonExt.Bool(a, "name_chosen", true);
        }

        /// <summary>
        /// Gives the account's name only once the name is no longer marked missing, so a
        /// placeholder name is not saved into SessionData as the player's name.
        /// </summary>
        public static string ChosenName(Dictionary<string, object> a)
        {
            return a != null && !NameMissing(a) ? JsonExt.Str(a, "name", null) : null;
        }

        /// <summary>
        /// Clears in-memory state only; unlike LogoutAsync it neither deletes the stored session
        /// nor tells the server.
        /// </summary>
        public void Forget()
        {
            session = null;
            account = null;
            signupPending = signupEmail = resetPending = resetEmail = null;
        }

        // ===================== resultados de vuelta hacia la ventana =====================

        private static Dictionary<string, object> Ok(Dictionary<string, object> extra = null)
        {
            // Ordinal comparer: keys match exactly and case-sensitively, so the window must read
            // "ok", not "OK".
            var r = new Dictionary<string, object>(StringComparer.Ordinal) { ["ok"] = true };
            if (extra != null)
            {
                // Extra entries are copied after "ok" is set, so an extra "ok" key would overwrite
                // it.
                foreach (var kv in extra)
                {
                    r[kv.Key] = kv.Value;
                }
            }
            return r;
        }

        private static Dictionary<string, object> Fail(string error, string message,
                                                       Dictionary<string, object> extra = null)
        {
            // As in Ok, the extra entries copied below can overwrite "error" or "message" if they
            // use those keys.
            var r = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["ok"] = false, ["error"] = error, ["message"] = message
            };
            if (extra != null)
            {
                foreach (var kv in extra)
                {
                    r[kv.Key] = kv.Value;
                }
            }
            return r;
        }

        /// <summary>
        /// Turns a server failure into a result: the HTTP status is always added, the throttling
        /// and reason fields are copied only when the reply has them, and a "banned" error also
        /// gets "until" and "reason" from Ban.Read. Example: a reply with status 429 and
        /// retry_after 30 in its data yields ok false, its error and message, status 429 and
        /// retry_after 30.
        /// </summary>
        private static Dictionary<string, object> Fail(ApiResult r)
        {
            var extra = new Dictionary<string, object> { ["status"] = r.Status };
            if (r.UpdateRequired)
            {
                extra["update_required"] = true;
            }
            foreach (var k in new[] { "attempts_left", "retry_after", "wait", "reason" })
            {
                if (JsonExt.Has(r.Data, k))
                {
                    extra[k] = r.Data[k];
                }
            }
            // For a ban, "until" and "reason" are written even if Ban.Read leaves them null, and
            // this "reason" replaces any copied above.
            if (r.Error == "banned")
            {
                string until, reason;
                Ban.Read(r, out until, out reason);
                extra["until"] = until;
                extra["reason"] = reason;
            }
            return Fail(r.Error, r.Message, extra);
        }

        // =================================================================== VALIDACIÓN LOCAL ===
        // Lo que se comprueba AQUÍ, antes de gastar una ida y vuelta al servidor.

        public static string ValidateLogin(string email, string password)
        {
            // Checks run in order and the first failure wins: blank email, then email over 254
            // characters after trimming, then the password rule. Returns a localized message, or
            // null when the input may be sent.
            if (string.IsNullOrWhiteSpace(email))
            {
                return I18n.T("native.need_login");
            }
            if (email.Trim().Length > 254)
            {
                return I18n.T("native.email_long");
            }
            return ValidatePassword(password);
        }

        public static string ValidatePassword(string password)
        {
            // Length is counted on the raw string without trimming; 6 to 64 characters inclusive
            // pass, so "12345" fails and "123456" passes.
            return password == null || password.Length < 6 || password.Length > 64
                ? I18n.T("native.password_length") : null;
        }

        public static string ValidateCode(string code)
        {
            // The code is trimmed first and must then be exactly six ASCII digits: " 123456 "
            // passes, "12345" and "12a456" fail.
            return code == null || !SixDigits.IsMatch(code.Trim()) ? I18n.T("native.code_digits") : null;
        }

        private static readonly Regex SixDigits = new Regex("^[0-9]{6}$");

        /// <summary>Nombre de juego válido: letras, dígitos y guion bajo, de 3 a 16.</summary>
        private static readonly Regex GameName = new Regex("^[A-Za-z0-9_]{3,16}$");

        /// <summary>
        /// Does not trim; NameCheckAsync and SetupAsync trim before calling it. "Ab_1" passes, "ab"
        /// (too short) and "a-b-c" (hyphen) fail.
        /// </summary>
        public static bool IsValidName(string name) { return name != null && GameName.IsMatch(name); }

        public static bool LooksLikeEmail(string s)
        {
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        // ==================================================================== SESIÓN ====

        public async Task<Dictionary<string, object>> RestoreAsync(CancellationToken ct = default(CancellationToken))
        {
            // The saved session is looked up by ServerKey, so sessions saved for another server
            // are not picked up.
            var saved = store.Load(ServerKey);
            if (saved == null)
            {
                return Fail("no_session", null);
            }
            // The token goes into the field before MeAsync because MeAsync reads the session from
            // it.
            session = saved.Session;
            var me = await MeAsync(ct).ConfigureAwait(false);
            if (!JsonExt.Bool(me, "ok", false))
            {
                var err = JsonExt.Str(me, "error", null);
                // Un fallo de red o de versión no es perder la sesión: se conserva para reintentar.
                if (err != "network" && err != "update_required")
                {
                    session = null;
                    store.Delete();
                }
                else
                {
                    // Gives the window an address or name to prefill while the kept session waits
                    // for a retry.
                    me["email_hint"] = saved.Email ?? saved.Name;
                }
            }
            return me;
        }

        public async Task<Dictionary<string, object>> LoginAsync(string email, string password,
                                                                 CancellationToken ct = default(CancellationToken))
        {
            // Validated locally first, so a bad form never costs a round trip.
            var inputError = ValidateLogin(email, password);
            if (inputError != null)
            {
                return Fail("bad_input", inputError);
            }
            // Only the email is trimmed; the password is sent exactly as typed.
            var r = await api.LoginAsync(email.Trim(), password, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return Fail(r);
            }
            // The server wants an email code before opening a session: the pending id and email
            // are kept for VerifyAsync and ResendAsync, and no session starts yet. The address
            // falls back to the trimmed input, and "expires_in" to 900 seconds when the reply
            // lacks them.
            if (JsonExt.Bool(r.Data, "needs_code", false))
            {
                signupPending = JsonExt.Str(r.Data, "pending", null);
                signupEmail = JsonExt.Str(r.Data, "email", null) ?? email.Trim();
                return Ok(new Dictionary<string, object> { ["needs_code"] = true, ["email"] = signupEmail,
                                                           ["expires_in"] = JsonExt.Long(r.Data, "expires_in", 900L) });
            }
            return await StartSessionAsync(r, ct).ConfigureAwait(false);
        }

        public async Task<Dictionary<string, object>> VerifyAsync(string code,
                                                                  CancellationToken ct = default(CancellationToken))
        {
            if (signupPending == null)
            {
                return Fail("no_pending", I18n.T("native.no_pending_signup"));
            }
            var codeError = ValidateCode(code);
            if (codeError != null)
            {
                return Fail("bad_input", codeError);
            }
            // The code is trimmed before sending, matching what ValidateCode checked.
            var r = await api.VerifyAsync(signupPending, code.Trim(), ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                var fail = Fail(r);
                // Status 410 is flagged "expired" so the window can offer to start over instead of
                // asking for the code again.
                if (r.Status == 410)
                {
                    fail["expired"] = true;
                }
                return fail;
            }
            // The pending id is dropped before the session starts, so it is not reused even if
            // StartSessionAsync then fails.
            signupPending = null;
            var start = await StartSessionAsync(r, ct).ConfigureAwait(false);
            if (JsonExt.Bool(start, "ok", false))
            {
                // "created" defaults to true here, unlike GoogleAsync where a missing flag means
                // false.
                start["created"] = JsonExt.Bool(r.Data, "created", true);
            }
            return start;
        }

        public async Task<Dictionary<string, object>> ResendAsync(CancellationToken ct = default(CancellationToken))
        {
            if (signupPending == null)
            {
                return Fail("no_pending", I18n.T("native.no_pending_signup"));
            }
            var r = await api.ResendAsync(signupPending, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return Fail(r);
            }
            // The server may issue a new pending id with the new code; the old one is replaced
            // only when the reply carries "pending".
            if (JsonExt.Has(r.Data, "pending"))
            {
                signupPending = JsonExt.Str(r.Data, "pending", null);
            }
            // Reports the address kept by LoginAsync, not one from the resend reply.
            return Ok(new Dictionary<string, object> { ["email"] = signupEmail,
                                                       ["expires_in"] = JsonExt.Long(r.Data, "expires_in", 900L) });
        }

        /// <summary>
        /// Local only: it drops the pending signup so the next LoginAsync starts a new one with the
        /// new address.
        /// </summary>
        public Dictionary<string, object> ChangeEmail()
        {
            signupPending = null;
            signupEmail = null;
            return Ok();
        }

        public async Task<Dictionary<string, object>> ResetStartAsync(string email,
                                                                       CancellationToken ct = default(CancellationToken))
        {
            if (!LooksLikeEmail(email))
            {
                return Fail("bad_input", I18n.T("native.need_reset_email"));
            }
            // Only a trimmed address that passed LooksLikeEmail reaches the server.
            var r = await api.ResetStartAsync(email.Trim(), ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return Fail(r);
            }
            // If the reply lacks "pending" this stays null and ResetFinishAsync then answers
            // "no_pending".
            resetPending = JsonExt.Str(r.Data, "pending", null);
            resetEmail = email.Trim();
            return Ok(new Dictionary<string, object> { ["email"] = resetEmail });
        }

        public async Task<Dictionary<string, object>> ResetFinishAsync(string code, string password,
                                                                       CancellationToken ct = default(CancellationToken))
        {
            if (resetPending == null)
            {
                return Fail("no_pending", I18n.T("native.no_pending_reset"));
            }
            // The code is checked before the password, so a bad code is reported even when the
            // password is also wrong.
            var inputError = ValidateCode(code) ?? ValidatePassword(password);
            if (inputError != null)
            {
                return Fail("bad_input", inputError);
            }
            // On success the reply is handled like a login, so a finished reset leaves the user
            // signed in.
            var r = await api.ResetFinishAsync(resetPending, code.Trim(), password, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return Fail(r);
            }
            resetPending = null;
            return await StartSessionAsync(r, ct).ConfigureAwait(false);
        }

        /// <summary>Entra con Google: pide el id_token, lo canjea en el servidor y abre la sesión.</summary>
        public async Task<Dictionary<string, object>> GoogleAsync(CancellationToken ct = default(CancellationToken))
        {
            if (google == null)
            {
                return Fail("google_off", I18n.T("native.google_off"));
            }
            string idToken;
            try
            {
                // A fresh sign-in object is made for every attempt through the factory.
                var signIn = google();
                var browser = openBrowser ?? (_ => { });
                // Cancellation by the user arrives as OperationCanceledException and becomes a
                // "cancelled" result below.
                idToken = await signIn.GetIdTokenAsync(browser, ct).ConfigureAwait(false);
            }
            catch (GoogleSignInException ex)
            {
                return Fail("google_failed", ex.Message);
            }
            catch (OperationCanceledException)
            {
                return Fail("cancelled", I18n.T("native.google_cancelled"));
            }
            // The id_token is exchanged for a launcher session; the server decides whether this
            // creates an account.
            var r = await api.GoogleAsync(idToken, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return Fail(r);
            }
            var start = await StartSessionAsync(r, ct).ConfigureAwait(false);
            if (JsonExt.Bool(start, "ok", false))
            {
                start["created"] = JsonExt.Bool(r.Data, "created", false);
            }
            return start;
        }

        /// <summary>
        /// Shared finish for every sign-in path: the reply must carry a non-empty "session" token,
        /// which becomes the current session together with the reply's account. The result returned
        /// is MeAsync's, so callers get the same account-and-characters shape as RestoreAsync.
        /// </summary>
        private async Task<Dictionary<string, object>> StartSessionAsync(ApiResult r, CancellationToken ct)
        {
            var token = JsonExt.Str(r.Data, "session", null);
            if (string.IsNullOrEmpty(token))
            {
                return Fail("bad_reply", Texts.BadReply);
            }
            session = token;
            account = JsonExt.Obj(r.Data, "account");
            // Saving is best effort: if the store throws, the warning is logged and the session
            // still works for this run, just without surviving a restart.
            try
            {
                // Name and email come from the account in the login reply, before MeAsync
                // refreshes it.
                store.Save(new SessionData { Server = ServerKey, Session = token,
                                             Name = ChosenName(account), Email = JsonExt.Str(account, "email", null) });
            }
            catch (Exception ex)
            {
                Log.Warn("no se pudo guardar la sesión: " + ex.GetType().Name + " " + ex.Message);
            }
            return await MeAsync(ct).ConfigureAwait(false);
        }

        // ========================================================== EL PASO DEL NOMBRE ==========

        public async Task<Dictionary<string, object>> NameCheckAsync(string name,
                                                                     CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            // A null name becomes "" and then fails IsValidName without a network call.
            name = (name ?? "").Trim();
            // Un nombre que no es válido se rechaza aquí, sin red.
            if (!IsValidName(name))
            {
                // An invalid name is a normal answer (ok true, available false, reason "invalid"),
                // not a failure, so the window shows it like a taken name.
                return Ok(new Dictionary<string, object>
                {
                    ["available"] = false, ["reason"] = "invalid", ["name"] = name
                });
            }
            var r = await api.NameCheckAsync(session, name, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.BadSession)
                {
                    session = null;
                    store.Delete();
                }
                return Fail(r);
            }
            // The trimmed name is echoed back so the window can tell which input this answer
            // belongs to.
            return Ok(new Dictionary<string, object>
            {
                ["available"] = JsonExt.Bool(r.Data, "available", false),
                ["reason"] = JsonExt.Str(r.Data, "reason", null), ["name"] = name
            });
        }

        /// <summary>
        /// Fija el nombre de la cuenta y, si aún no tiene, una contraseña propia.
        /// </summary>
        public async Task<Dictionary<string, object>> SetupAsync(string name, string password,
                                                                 CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            name = (name ?? "").Trim();
            if (!IsValidName(name))
            {
                return Fail("invalid_name", I18n.T("native.invalid_name"));
            }
            // An empty password means "do not set one" and is treated like null from here on.
            if (string.IsNullOrEmpty(password))
            {
                password = null;
            }
            // Si la cuenta ya tiene contraseña, no se manda otra.
            if (password != null && account != null && JsonExt.Bool(account, "has_password", true))
            {
                password = null;
            }
            // Validated only when it will actually be sent.
            if (password != null && ValidatePassword(password) != null)
            {
                return Fail("invalid_password", I18n.T("native.password_length"));
            }
            var r = await api.SetupAsync(session, name, password, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.BadSession)
                {
                    session = null;
                    store.Delete();
                }
                return Fail(r);
            }
            // The previous account stays when the reply has none.
            account = JsonExt.Obj(r.Data, "account") ?? account;
            // La sesión guardada se actualiza con el nombre elegido.
            try
            {
                var saved = store.Load(ServerKey);
                // The stored copy is rewritten only if it still holds this same token, so a store
                // holding another token is left alone.
                if (saved != null && saved.Session == session)
                {
                    store.Save(new SessionData { Server = ServerKey, Session = session,
                                                 Name = ChosenName(account), Email = JsonExt.Str(account, "email", null) });
                }
            }
            catch (Exception ex)
            {
                Log.Warn("no se pudo actualizar la sesión guardada: " + ex.GetType().Name);
            }
            // The note reflects whether a password was actually sent after the checks above, not
            // whether one was typed.
            Log.Info("paso del nombre: listo" + (password != null ? " (con contraseña nueva)" : ""));
            // Finishes with a fresh MeAsync so the window gets the updated account and characters
            // together.
            return await MeAsync(ct).ConfigureAwait(false);
        }

        // ======================================================================== CUENTA ====

        public async Task<Dictionary<string, object>> MeAsync(CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            var r = await api.MeAsync(session, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.BadSession)
                {
                    session = null;
                    store.Delete();
                }
                return Fail(r);
            }
            account = JsonExt.Obj(r.Data, "account") ?? account;
            // Non-object entries are skipped and every field gets a default (0 or ""), so each
            // character dictionary always has the same nine keys.
            var characters = (JsonExt.Arr(r.Data, "characters") ?? new List<object>()).OfType<Dictionary<string, object>>()
                .Select(c => (object)new Dictionary<string, object>
                {
                    ["character_id"] = JsonExt.Long(c, "character_id", 0L),
                    ["name"] = JsonExt.Str(c, "name", null) ?? "",
                    ["class_id"] = JsonExt.Long(c, "class_id", 0L),
                    ["class_name"] = JsonExt.Str(c, "class_name", null) ?? "",
                    ["class_title"] = JsonExt.Str(c, "class_title", null) ?? "",
                    ["gender"] = JsonExt.Str(c, "gender", null) ?? "",
                    ["level"] = JsonExt.Long(c, "level", 0L), ["max_level"] = JsonExt.Long(c, "max_level", 0L),
                    ["costume_id"] = JsonExt.Long(c, "costume_id", 0L)
                }).ToList();
            var result = Ok(new Dictionary<string, object> { ["account"] = account, ["characters"] = characters });
            object ban;
            r.Data.TryGetValue("banned", out ban);
            // "banned" is passed on when it is true or any non-null non-boolean value; false or
            // absent leaves it out. Example: {"banned": false} adds nothing, {"banned": {...}}
            // adds the object as-is.
            if (ban is bool ? (bool)ban : ban != null)
            {
                result["banned"] = ban;
            }
            return result;
        }

        public async Task<Dictionary<string, object>> ChannelsAsync(CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            var r = await api.ChannelsAsync(session, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.BadSession)
                {
                    session = null;
                    store.Delete();
                }
                return Fail(r);
            }
            // The channel list is handed on as-is; "enabled" defaults to false and "current" to 0.
            var channels = JsonExt.Arr(r.Data, "channels") ?? new List<object>();
            return Ok(new Dictionary<string, object> { ["enabled"] = JsonExt.Bool(r.Data, "enabled", false),
                                                       ["current"] = JsonExt.Long(r.Data, "current", 0L),
                                                       ["channels"] = channels });
        }

        /// <summary>
        /// El ticket para entrar al juego. Sin nombre elegido no hay partida que lanzar.
        /// </summary>
        public async Task<Dictionary<string, object>> PlayAsync(CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            // Checked against the cached account, so the server is not asked for a ticket while
            // the name step is pending.
            if (NeedsName)
            {
                return Fail("name_required", I18n.T("native.name_required"));
            }
            var r = await api.PlayAsync(session, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.BadSession)
                {
                    session = null;
                    store.Delete();
                }
                return Fail(r);
            }
            var playName = JsonExt.Str(r.Data, "name", null);
            var token = JsonExt.Str(r.Data, "token", null);
            // Both the game name and the ticket token are needed to launch; a reply missing either
            // is a bad reply.
            if (string.IsNullOrEmpty(playName) || string.IsNullOrEmpty(token))
            {
                return Fail("bad_reply", Texts.BadReply);
            }
            return Ok(new Dictionary<string, object> { ["name"] = playName, ["token"] = token });
        }

        // ======================================================== OPCIONES DEL CLIENTE ==========

        /// <summary>
        /// Lee los ajustes del cliente tal como los tiene el servidor, normalizados.
        /// </summary>
        public async Task<Dictionary<string, object>> GameOptionsAsync(
            CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            var r = await api.OptionsAsync(session, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                // Option failures go through OptionsFail, which adds the option field and the
                // unsupported mark.
                return OptionsFail(r);
            }
            // The reply must contain an "options" object; without it nothing is normalized and the
            // result is "bad_reply".
            var raw = JsonExt.Obj(r.Data, "options");
            if (raw == null)
            {
                return Fail("bad_reply", Texts.BadReply);
            }
            return Ok(new Dictionary<string, object> { ["options"] = GameOptions.Normalize(raw) });
        }

        /// <summary>
        /// Guarda. Sólo sale lo que cambia, validado antes de enviarlo; la respuesta se normaliza con la misma función
        /// que GameOptionsAsync.
        /// </summary>
        public async Task<Dictionary<string, object>> SetGameOptionsAsync(Dictionary<string, object> changes,
            CancellationToken ct = default(CancellationToken))
        {
            if (session == null)
            {
                return Fail("no_session", I18n.T("native.no_session"));
            }
            // Only the entries that GameOptions.Pick keeps are sent; when none remain the call
            // stops before the network.
            var pick = GameOptions.Pick(changes);
            if (pick.Count == 0)
            {
                return Fail("no_option", I18n.T("err.no_option"));
            }
            // Whatever FirstInvalid returns is echoed back under "option" so the window can point
            // at that setting.
            var bad = GameOptions.FirstInvalid(pick);
            if (bad != null)
            {
                return Fail("invalid_option", I18n.T("err.invalid_option"), new Dictionary<string, object>
                {
                    ["option"] = bad
                });
            }
            var r = await api.OptionsSetAsync(session, pick, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                return OptionsFail(r);
            }
            // Logs each sent key with its value, writing an empty string for a null value.
            Log.Info("ajustes del juego guardados: " + string.Join(", ",
                pick.Select(kv => kv.Key + " " + (kv.Value == null ? "" : kv.Value.ToString()))));
            return Ok(new Dictionary<string, object> { ["options"] = GameOptions.Normalize(JsonExt.Obj(r.Data, "options")) });
        }

        /// <summary>
        /// Fallo de las opciones como resultado normal: con la opción que el servidor señala y, en un 404 que no sea
        /// `no_account`, la marca de no soportado.
        /// </summary>
        private Dictionary<string, object> OptionsFail(ApiResult r)
        {
            // Same bad-session handling as the other session calls, then the failure is enriched
            // below.
            if (r.BadSession)
            {
                session = null;
                store.Delete();
            }
            var fail = Fail(r);
            if (JsonExt.Has(r.Data, "option"))
            {
                fail["option"] = JsonExt.Str(r.Data, "option", null);
            }
            // A 404 whose error is anything other than "no_account" is marked "unsupported".
            if (r.Status == 404 && r.Error != "no_account")
            {
                fail["unsupported"] = true;
            }
            return fail;
        }

        public async Task<Dictionary<string, object>> LogoutAsync(CancellationToken ct = default(CancellationToken))
        {
            // The token is copied and local state is cleared first, so the launcher is signed out
            // at once even if the server call fails or is cancelled.
            var token = session;
            session = null;
            account = null;
            store.Delete();
            if (token != null)
            {
                // The server is told only when there was a session; any exception is logged and
                // the result stays ok. Pending signup and reset ids are not cleared here.
                try { await api.LogoutAsync(token, ct).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warn("logout: " + ex.Message); }
            }
            return Ok();
        }
    }
}
