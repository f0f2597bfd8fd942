using System;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Pure policy for the guide annotation layer: TTL parse/default and
    /// the pointer pulse envelope, unit-testable without Win32.
    /// </summary>
    public static class AnnotationLife
    {
        public const int MaxTtlSeconds = 600;
        public const double PulsePeriodMs = 1200;

        /// <summary>Clamped wire ttl: non-finite collapses (+Infinity caps at
        /// MaxTtlSeconds, -Infinity floors to 0), finite rounds into [0, 600];
        /// missing/unreadable yields null.</summary>
        public static int? ParseTtl(JToken token)
        {
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
                return null;
            var v = token.Value<double>();
            if (double.IsNaN(v)) return null;
            // Handled before the cast because converting an infinity to int is unspecified.
            if (double.IsInfinity(v)) return v > 0 ? MaxTtlSeconds : 0;
            // Example: 2.5 rounds to 2 (banker's rounding), -4 floors to 0, and 9999 caps at 600.
            return (int)Math.Max(0, Math.Min(MaxTtlSeconds, Math.Round(v)));
        }

        /// <summary>Default when the wire omits ttl: pointer 3 s,
        /// label 12 s (narrative-sized pills), anything else 8 s.</summary>
        public static int Seconds(string kind, int? ttl)
        {
            // An explicit 0 is kept as 0 and does not fall back to the kind default.
            if (ttl.HasValue) return ttl.Value;
            return kind == "pointer" ? 3 : kind == "label" ? 12 : 8;
        }

        /// <summary>Pointer pulse factor in [0,1] at the given monotonic ms:
        /// one 0→1→0 sinusoidal cycle per 1200 ms, FPS-independent so the
        /// timer only redraws.</summary>
        public static double Pulse(long ms)
        {
            // A negative ms gives a negative remainder, so the phase is mirrored but the cosine
            // envelope stays within [0,1].
            var phase = (ms % PulsePeriodMs) / PulsePeriodMs;
            // 0 at the phase start, 1 at mid-period (600 ms), then back to 0.
            return 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase);
        }
    }
}
