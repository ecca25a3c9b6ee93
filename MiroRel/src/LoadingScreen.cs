using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MiroRel.Core;

namespace MiroRel
{
    /// <summary>
    /// The loading screen shown while the game files warm up. It is plain
    /// HTML/CSS/JS: the gameload.js template gets its texts from the
    /// load.* catalogue and its frames inlined as WebP images.
    /// </summary>
    static class LoadingScreen
    {
        /// <summary>
        /// Returns the gameload.js template with its texts and images filled in, or null if any
        /// file is missing or unreadable.
        /// </summary>
        public static string Script(string uiDir)
        {
            try
            {
                string template = File.ReadAllText(Path.Combine(uiDir, "gameload.js"), Encoding.UTF8);

                var tips = new List<object>();
                tips.Add(I18n.T("load.tip1"));
                tips.Add(I18n.T("load.tip2"));
                tips.Add(I18n.T("load.tip3"));
                tips.Add(I18n.T("load.tip4"));
                tips.Add(I18n.T("load.tip5"));
                tips.Add(I18n.T("load.tip6"));

                var strings = new Dictionary<string, object>
                {
                    { "title" ,    I18n.T("load.title") },
                    { "pct",       I18n.T("load.pct") },
                    { "tipLabel" , I18n.T("load.tip_label") },
                    { "tips",      tips },
                };
                var art = new Dictionary<string, object>
                {
                    { "popup",     DataUri(Path.Combine(uiDir, "art", "ui", "popup.webp")) },
                    { "group",     DataUri(Path.Combine(uiDir, "art", "ui", "group.webp")) },
                };

                // Replace swaps every occurrence of a placeholder; a placeholder the template
                // lacks leaves it unchanged.
                return template
                    .Replace("__STRINGS__", Json.Serialize(strings))
                    .Replace("__ART__", Json.Serialize(art));
            }
            catch (Exception e)
            {
                /* A missing asset must never stop the game loading. */
                Log.Warn("pantalla de carga: no se pudo preparar (" + e.Message + ")");
                // Null tells the caller to skip the loading screen.
                return null;
            }
        }

        private static string DataUri(string file)
        {
            // Base64 makes the inlined text about four thirds of the file size: a 30,000-byte
            // image becomes 40,000 characters.
            return "data:image/webp;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
        }
    }
}
