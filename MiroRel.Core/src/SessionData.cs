using System;

namespace MiroRel.Core
{
    /// <summary>Lo que sobrevive entre ejecuciones del lanzador.</summary>
    public sealed class SessionData
    {
        /// <summary>
        /// Plain mutable fields with no validation; the strings may be null.
        /// </summary>
        public string Server;
        public string Session;
        public string Name;
        public string Email;
        public DateTime SavedUtc;
    }
}
