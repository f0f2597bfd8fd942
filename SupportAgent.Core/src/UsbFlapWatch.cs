using System;
using System.Collections.Generic;
using System.Linq;

namespace SupportAgent.Core
{
    // Phát hiện máy bị flap USB: đám thiết bị USB đổi liên tục làm tấm màn
    // hiển thị nhiều đường khác nhau — cắm cái này thì cái kia biến mất,
    // thường là dây/nguồn cặp cách điện áp. Cộng dồn theo thời gian
    // (chứ không phải cặp liên tiếp) để không bị lừa bởi thời điểm lấy mẫu,
    // và giữ kỳ lâu hơn cửa sổ phát hiện — một đợt flap đơn lẻ không nên
    // chớp bật chớp tắt đèn cả phiên.
    public sealed class UsbFlapWatch
    {
        // 3 lần đổi trong 2 phút: một lần cắm thử thì đủ sớm, một lần tháo/
        // cắm lại thì không bị coi là flap (đã trả lời rồi mà).
        public const int Changes = 3;

        public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

        public static readonly TimeSpan Hold = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Timestamps of signature changes, pruned to the last Window on every sample.
        /// </summary>
        private readonly List<DateTime> _changes = new List<DateTime>();
        private DateTime _shakyUntil = DateTime.MinValue;
        private string _last;

        // Ghi một mẫu; trả true nếu vẫn đang trong đợt flap.
        public bool Record(DateTime now, IEnumerable<string> usbNames)
        {
            // Order, case and surrounding whitespace are ignored: ["b ", "a"] and ["A", "B"] both
            // give "A|B".
            var signature = string.Join(
                "|",
                usbNames
                    .Select(n => n.Trim().ToUpperInvariant())
                    .OrderBy(n => n, StringComparer.Ordinal));
            // The first sample only sets the baseline and never counts as a change.
            if (_last != null && signature != _last)
            {
                _changes.Add(now);
            }
            _last = signature;
            // The comparison is strict, so a change exactly two minutes old still counts.
            _changes.RemoveAll(t => now - t > Window);
            if (_changes.Count >= Changes)
            {
                // Every sample that still sees three or more changes pushes the end out to now
                // plus Hold.
                _shakyUntil = now + Hold;
            }
            return now < _shakyUntil;
        }

        public int RecentChanges => _changes.Count;
    }
}
