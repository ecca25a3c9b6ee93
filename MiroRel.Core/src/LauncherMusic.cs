using System.Globalization;

namespace MiroRel.Core
{
    /// <summary>
    /// Cómo la pista elegida en el lanzador cruza al juego: un valor compacto guardado en el sessionStorage del panel.
    /// </summary>
    public static class LauncherMusic
    {
        public const string Key = "br_launcher_music";

        /// <summary>
        /// pista | posición (s) | stamp (ms UTC) | duración (s). Una posición o duración no válidas se escriben como
        /// -1 y 0.
        /// </summary>
        public static string Value(string track, double position, double length, long epochMs)
        {
            if (!LauncherSettings.IsTrackId(track))
            {
                return null;
            }
            // Position must fall in [0, 100000) and length in (1, 100000); NaN, infinities and
            // anything out of range are written as -1 and 0. Example: "intro", 12.5, 180, 5000
            // gives "intro|12.5|5000|180".
            var okPos = !double.IsNaN(position) && !double.IsInfinity(position) && position >= 0 && position < 100000;
            var okLen = !double.IsNaN(length) && !double.IsInfinity(length) && length > 1 && length < 100000;
            // Invariant culture keeps the decimal separator a dot whatever the system locale is.
            var inv = CultureInfo.InvariantCulture;
            return track + "|" + (okPos ? position.ToString("0.###", inv) : "-1") + "|"
                 + epochMs.ToString(inv) + "|" + (okLen ? length.ToString("0.###", inv) : "0");
        }

        /// <summary>
        /// Script que guarda el valor en el sessionStorage, una sola vez por `stamp` (un id de vista).
        /// </summary>
        public static string Script(string value, string stamp)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            // Serialized as a JS string literal; a null stamp becomes the empty string.
            var stampJs = Json.Serialize(stamp ?? "");

            // Writing only when the stored stamp differs means running the script again in the
            // same view leaves the key untouched. Storage errors are swallowed.
            return "(function(){try{var s=window.sessionStorage;"
                 + "if(s.getItem('br_launcher_music_view')!==" + stampJs + "){"
                 + "s.setItem(" + Json.Serialize(Key) + "," + Json.Serialize(value) + ");"
                 + "s.setItem('br_launcher_music_view'," + stampJs + ");}"
                 + "}catch(e){}})();";
        }
    }
}
