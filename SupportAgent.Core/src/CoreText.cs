namespace SupportAgent.Core
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Lets this library emit Vietnamese text without depending on a UI resource layer. The agent
    /// installs a translator at startup; without one the compiled Vietnamese fallback is used.
    /// </summary>
    public static class CoreText
    {
        /// <summary>
        /// Null means untranslated; a translator returning null for a key also falls back.
        /// </summary>
        public static Func<string, string> Translate { get; set; }

        public static string T(string key, string vietnamese)
        {
            var translate = Translate;
            // The Vietnamese fallback is used when no translator is set or it has no entry for the
            // key.
            return translate == null ? vietnamese : translate(key) ?? vietnamese;
        }

        public static string F(string key, string vietnamese, params object[] args)
        {
            var pattern = T(key, vietnamese);
            // A translated pattern with bad placeholders falls back to the Vietnamese pattern
            // instead of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, pattern, args); }
            catch (FormatException) { return string.Format(CultureInfo.InvariantCulture, vietnamese, args); }
        }
    }
}
