using System;
using System.Text.RegularExpressions;

namespace MiroRel.Core
{
    /// <summary>Las calidades del juego: 'standard', 'hd' y 'ultra'.</summary>
    public static class Tiers
    {
        public static readonly string[] All = { "standard", "hd", "ultra" };

        private static readonly Regex ReasonCode = new Regex("^[a-z0-9_]{1,32}$");

        /// <summary>El id canónico, o null si no es una calidad conocida.</summary>
        public static string Normalize(string tier)
        {
            if (string.IsNullOrWhiteSpace(tier)) return null;
            // Trimmed and matched case-insensitively, and the element of All is returned: " HD "
            // gives "hd", "4k" gives null.
            return Array.Find(All, t => string.Equals(t, tier.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>El id canónico; lo desconocido o nulo es 'standard'.</summary>
        public static string OrStandard(string tier) { return Normalize(tier) ?? "standard"; }

        public static bool IsStandard(string tier) { return OrStandard(tier) == "standard"; }

        /// <summary>El nombre de la calidad en el idioma de la interfaz.</summary>
        public static string Name(string tier) { return I18n.T("tier." + OrStandard(tier)); }

        /// <summary>El motivo de una bajada a la estándar como código corto; lo que no lo es queda en "error".</summary>
        public static string FallbackReason(string reason)
        {
            // Trimmed and lower-cased first: " GPU_Crash " gives "gpu_crash". "disk full" (a
            // space) and anything over 32 characters give "error".
            string r = (reason ?? "").Trim().ToLowerInvariant();
            return ReasonCode.IsMatch(r) ? r : "error";
        }
    }
}
