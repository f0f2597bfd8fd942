/*
 * Holds one queued AgentAsk with its kind, optional timeout and queue order, and records when it
 * was shown and how long it was paused. AskQueue derives its expiry answer from the clamped Safe
 * index.
 */
using SupportAgent.Core.AgentPrinterSetup;
using System;

namespace SupportAgent.Core {
    public sealed class AskItem {

        internal AskItem(long order, AskKind kind, AgentAsk ask, TimeSpan? timeout) {
            Order = order;
            Kind = kind;
            Ask = ask;
            Timeout = timeout;
        }

        internal long Order { get; }

        public AskKind Kind { get; }

        public AgentAsk Ask { get; }

        public TimeSpan? Timeout { get; }

        /// <summary>
        /// Clamps Ask.Safe into the button range: Safe 5 with 3 buttons gives 2, a negative Safe
        /// gives 0, and an empty button list also gives 0.
        /// </summary>
        public int Safe => Math.Max(0, Math.Min(Ask.Options.Count - 1, Ask.Safe));

        /// <summary>Lúc câu hỏi được hiện ra; <c>null</c> nếu chưa hiện.</summary>
        public DateTime? ShownAt { get; internal set; }

        public bool Shown => ShownAt != null;

        /// <summary>Lựa chọn được dùng khi hết giờ.</summary>
        public int ExpiryIndex => AskQueue.ExpiryAnswer(Kind, Safe);

        internal TimeSpan PausedTotal { get; set; }

        public object Tag { get; set; }
    }
}
