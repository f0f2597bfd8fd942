/*
 * Reduces an incoming stop reason to a lowercase token and turns that token into a Vietnamese
 * phrase for the customer.
 */
using System.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// The reasons a viewing stop arrives with, normalized and worded for the
    /// customer. Anything unrecognizable is treated as "operator".
    /// </summary>
    public static class ScreenStopReason
    {
        /// <summary>
        /// For example, " No_Viewer " becomes "no_viewer". Null, empty, over 40 characters, or any
        /// other character, as in "no-viewer", gives "operator".
        /// </summary>
        public static string Normalize(string reason)
        {
            if (reason == null) return "operator";
            var lower = reason.Trim().ToLowerInvariant();
            if (lower.Length == 0 || lower.Length > 40) return "operator";
            return lower.All(c => (c >= 'a' && c <= 'z') || c == '_') ? lower : "operator";
        }

        public static string Describe(string reason)
        {
            switch (reason)
            {
                case "operator": return "nhân viên hỗ trợ đã dừng xem";
                case "no_viewer": return "không còn ai đang xem";
                case "customer": return "bạn đã bấm Dừng";
                case "session_end":
                case "session_ended": return "phiên hỗ trợ đã kết thúc";
                case "disconnected": return "mất kết nối tới máy chủ";
                // Expects a non-null token such as Normalize returns. An unlisted token is shown
                // with spaces, so "screen_locked" reads "screen locked".
                default: return reason.Replace('_', ' ');
            }
        }
    }
}
