namespace SupportAgent.Core
{
    /// <summary>
    /// FNV-1a hash folded over a byte buffer, starting from <see cref="Seed"/>.
    /// </summary>
    public static class ScreenFingerprint
    {
        public const int RowStep = 2;
        public const ulong Seed = 14695981039346656037UL;

        public static ulong Add(ulong hash, byte[] data, int count)
        {
            // Only the first count bytes are folded, so a buffer larger than the data can be
            // reused.
            for (int i = 0; i < count; i++)
            {
                hash ^= data[i];
                // The FNV-1a 64-bit prime; the multiply wraps silently in an unchecked context.
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }
}
