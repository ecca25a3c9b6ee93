using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiroRel.Core
{
    /// <summary>
    /// Pure model for the player preferences: the fixed whitelist of option names, their
    /// validation, our defaults and the normalization of what the server returns.
    /// </summary>
    public static class GameOptions
    {
        /// <summary>The preference names the server accepts (fixed whitelist).</summary>
        public static readonly string[] Names = new[] {
            // camera_zoom: camera zoom percentage (60..150).
            // keys:        the skill and item-slot assignment (9 key names in the action order).
            // show_damage: whether to show damage numbers (0 = off, 1 = on).
            // show_bars:   whether to show bars above the heads (0 = off, 1 = on).
            // bgm_volume:  background music volume (0..100).
            // fx_volume:   effects volume (0..100).
            // party_mission_mode: how to handle an accepted party mission (ask/solo/group).
            // fps_limit:          the visual frame-rate cap (free/30/60).
            "camera_zoom", "keys", "show_damage", "show_bars", "bgm_volume", "fx_volume",
            "party_mission_mode", "fps_limit"
        };

        /// <summary>
        /// Values are compared ordinally, so they are case-sensitive and untrimmed: "Solo" or "60 "
        /// is invalid.
        /// </summary>
        public static readonly string[] PartyModes = new[] { "ask", "solo", "group" };
        public static readonly string[] FpsLimits = new[] { "free", "30", "60" };

        public const int ZoomMin = 60;
        public const int ZoomMax = 150;
        public const int ZoomStep = 10;
        public const int ZoomDefault = 100;
        public const int VolumeMin = 0;
        public const int VolumeMax = 100;
        public const int VolumeDefault = 100;

        public const string PartyMode = "party_mission_mode";
        public const string FpsLimit = "fps_limit";

        /// <summary>The two volume sliders, in fixed order.</summary>
        public static readonly string[] Volumes = new[] { "bgm_volume", "fx_volume" };

        /// <summary>
        /// The nine bindable actions; the 'keys' value lists its key names in the same order.
        /// </summary>
        public static readonly string[] Actions = new[] {
            "skill1", "skill2", "skill3", "skill4",
            "slot1", "slot2", "slot3", "slot4", "slot5"
        };

        /// <summary>Bindable key names.</summary>
        public static readonly string[] KeyNames = BuildKeyNames();
        /// <summary>
        /// Ordinal set, so key names are case-sensitive: "q" is not a key.
        /// </summary>
        private static readonly HashSet<string> KeySet = new HashSet<string>(KeyNames, StringComparer.Ordinal);

        /// <summary>Is this name one of the two volume sliders?</summary>
        private static bool IsVolumeName(string name)
        {
            return name == "bgm_volume" || name == "fx_volume";
        }


        /// <summary>Is this a valid party-mission decision?</summary>
        public static bool IsValidPartyMode(object v)
        {
            var s = v as string;
            return s != null && Array.IndexOf(PartyModes, s) >= 0;
        }

        /// <summary>Is this a valid frame-rate cap?</summary>
        public static bool IsValidFpsLimit(object v)
        {
            var s = v as string;
            return s != null && Array.IndexOf(FpsLimits, s) >= 0;
        }

        private static string[] BuildKeyNames()
        {
            var names = new List<string>();
            // 26 letters, 10 digits, 10 keypad keys, 12 function keys and 13 symbol keys give 71
            // names in all.
            for (var c = 'A'; c <= 'Z'; c++) names.Add(c.ToString());
            for (var d = 0; d <= 9; d++) names.Add("Alpha" + d);
            for (var k = 0; k <= 9; k++) names.Add("Keypad" + k);
            for (var f = 1; f <= 12; f++) names.Add("F" + f);
            names.AddRange(new[] { "Space", "Tab", "BackQuote", "Minus", "Equals", "LeftBracket",
                "RightBracket", "Semicolon", "Quote", "Comma", "Period", "Slash", "Backslash" });
            return names.ToArray();
        }

        /// <summary>Is this a bindable key on the supported client keyboard?</summary>
        public static bool IsKeyName(string name)
        {
            return name != null && KeySet.Contains(name);
        }

        /// <summary>A valid binding is one key per action, all supported, all different.</summary>
        public static bool IsValidKeys(string keys)
        {
            if (string.IsNullOrEmpty(keys)) return false;
            // Parts are not trimmed, so "Q, W,..." fails because " W" is not a key name. A
            // repeated key, as in "Q,Q,E,R,Alpha1,...", fails the distinct count.
            var parts = keys.Split(',');
            return parts.Length == Actions.Length
                && parts.All(IsKeyName)
                && parts.Distinct(StringComparer.Ordinal).Count() == parts.Length;
        }

        /// <summary>The integral value of a persisted preference, or null when it isn't one.</summary>
        public static long? Integer(object v)
        {
            switch (v)
            {
                case long l: return l;
                case int i: return i;
                case double d:
                    // Negated comparisons make NaN and infinities, for which every comparison is
                    // false, return null. 100.0 gives 100, while 99.5 and 1e15 give null.
                    if (!(Math.Abs(d - Math.Round(d)) < 1e-9) || !(Math.Abs(d) < 1e15)) return null;
                    return (long)Math.Round(d);
                // Digits only, so a sign, space or decimal point yields null, and 16 digits always
                // fit in a long. "007" gives 7.
                case string s when s.Length > 0 && s.Length <= 16 && s.All(c => c >= '0' && c <= '9'):
                    return long.Parse(s, CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        /// <summary>Is this a valid camera zoom percentage (60..150 in steps of 10)?</summary>
        public static bool IsValidZoom(object v)
        {
            var n = Integer(v);
            return n.HasValue && n.Value >= ZoomMin && n.Value <= ZoomMax && n.Value % ZoomStep == 0;
        }

        /// <summary>Is this a valid on/off flag (0 or 1)?</summary>
        public static bool IsValidFlag(object v)
        {
            var n = Integer(v);
            return n.HasValue && (n.Value == 0 || n.Value == 1);
        }

        /// <summary>Is this a valid volume level (0..100)?</summary>
        public static bool IsValidVolume(object v)
        {
            // Without the length check, "0100" would parse as 100. Strings must be 1 to 3
            // characters.
            if (v is string s && (s.Length == 0 || s.Length > 3)) return false;
            var n = Integer(v);
            return n.HasValue && n.Value >= VolumeMin && n.Value <= VolumeMax;
        }

        private static bool IsValid(string name, object v)
        {
            switch (name)
            {
                case "camera_zoom": return IsValidZoom(v);
                case "keys": return v is string ks && IsValidKeys(ks);
                case PartyMode: return IsValidPartyMode(v);
                case FpsLimit: return IsValidFpsLimit(v);
                // Any other whitelisted name is checked as a 0/1 flag. A name added to Names
                // without its own case is therefore validated as a flag.
                default: return IsVolumeName(name) ? IsValidVolume(v) : IsValidFlag(v);
            }
        }

        /// <summary>
        /// The first invalid value among the preferences that are present, or null.
        /// Used to reject a save without applying anything (all or nothing).
        /// </summary>
        public static string FirstInvalid(Dictionary<string, object> options)
        {
            foreach (var name in Names)
            {
                // A null value counts as absent. The name returned is the first invalid one in
                // Names order, not in the dictionary's order.
                if (options == null || !options.TryGetValue(name, out var v) || v == null) continue;
                if (!IsValid(name, v)) return name;
            }
            return null;
        }

        /// <summary>
        /// Do the saved options hold both volume sliders?
        /// </summary>
        public static bool HasVolumes(Dictionary<string, object> options)
        {
            return options != null && Volumes.All(options.ContainsKey);
        }

        /// <summary>
        /// The whitelisted preferences that are present, in their canonical form: keys, party
        /// mode and frame cap as invariant strings, valid numbers as integers. Unsupported
        /// names are omitted; an invalid value is passed on as it is.
        /// </summary>
        public static Dictionary<string, object> Pick(Dictionary<string, object> options)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (options == null) return result;
            foreach (var name in Names)
            {
                if (!options.TryGetValue(name, out var v) || v == null) continue;
                switch (name)
                {
                    // The fixed caption lists and the keys are coerced to their
                    // invariant strings.
                    case "keys":
                    case PartyMode:
                    case FpsLimit:
                        // These three are not validated here: whatever is present becomes its
                        // invariant string, so the number 30 becomes "30".
                        result[name] = Convert.ToString(v, CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Valid numbers become long whatever their stored type: int 80, double
                        // 80.0 and "80" all give 80L.
                        if (!IsValid(name, v)) { result[name] = v; break; }
                        var n = Integer(v);
                        result[name] = n.HasValue ? (object)n.Value : v;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Our own defaults for the adjustable options, when the server has none.
        /// </summary>
        public static Dictionary<string, object> Defaults()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["camera_zoom"] = (long)ZoomDefault,
                ["keys"] = DefaultKeys,
                ["show_damage"] = 1L,
                ["show_bars"] = 1L,
                ["bgm_volume"] = (long)VolumeDefault,
                ["fx_volume"] = (long)VolumeDefault
            };
        }

        /// <summary>
        /// Must itself pass IsValidKeys: nine distinct supported key names, one per entry in
        /// Actions.
        /// </summary>
        public const string DefaultKeys = "Q,W,E,R,Alpha1,Alpha2,Alpha3,Alpha4,Alpha5";

        /// <summary>
        /// The server option state overlaid on our defaults: every valid server value wins;
        /// a volume the server doesn't hold is left out altogether.
        /// </summary>
        public static Dictionary<string, object> Normalize(Dictionary<string, object> server)
        {
            // Defaults hold no party mode or frame cap, so those two appear only when the server
            // sends a valid value.
            var defaults = Defaults();
            if (server != null)
            {
                if (server.TryGetValue("camera_zoom", out var z) && IsValidZoom(z))
                    defaults["camera_zoom"] = Integer(z).Value;
                if (server.TryGetValue("keys", out var k) && k is string ks && IsValidKeys(ks))
                    defaults["keys"] = ks;
                foreach (var f in new[] { "show_damage", "show_bars" })
                    if (server.TryGetValue(f, out var fv) && IsValidFlag(fv))
                        defaults[f] = Integer(fv).Value;
            }

            // Missing → dropped; invalid → our default.
            foreach (var vol in Volumes)
            {
                // A missing volume, or no server state at all, removes that slider. A volume that
                // is present but invalid keeps the default 100.
                if (server == null || !server.TryGetValue(vol, out var vv))
                {
                    defaults.Remove(vol);
                    continue;
                }
                if (IsValidVolume(vv)) defaults[vol] = Integer(vv).Value;
            }

            // The server's object is stored as is, which the check has shown to be one of the
            // listed strings.
            if (server != null && server.TryGetValue(PartyMode, out var pm) && IsValidPartyMode(pm))
                defaults[PartyMode] = pm;
            if (server != null && server.TryGetValue(FpsLimit, out var fr) && IsValidFpsLimit(fr))
                defaults[FpsLimit] = fr;
            return defaults;
        }
    }
}
