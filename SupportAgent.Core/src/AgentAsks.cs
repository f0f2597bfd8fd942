/*
 * Builds every dialog the agent shows the person at the computer as an AgentAsk: a title, a
 * message, button labels, an explanatory Why line and a Safe index that marks the harmless button.
 * The int constants name button positions in these lists, so callers compare an answer index with
 * them rather than with labels. Prompt turns a CustomerPrompt into buttons and PromptReplyFor maps
 * the pressed index back, so the two must keep the same button order.
 */
using SupportAgent.Core.AgentPrinterSetup;
using System;
using System.Collections.Generic;

namespace SupportAgent.Core {
    /// <summary>
    /// The questions the host puts to the person at the computer.
    /// Every button reads the same way (a yes is "Đồng ý", a no "Từ chối").
    /// </summary>
    public static class AgentAsks {
        /// <summary>
        /// Allow and Refuse are the two buttons of every dialog built by Permission, so there Allow
        /// is index 0 and Refuse index 1.
        /// </summary>
        public const string Allow = "Đồng ý";
        public const string Refuse = "Từ chối";
        /// <summary>
        /// Prompt always appends Skip last, which makes it the Safe choice and the index that
        /// PromptReplyFor turns into PromptReply.None.
        /// </summary>
        public const string Skip = "Bỏ qua";
        public const string Later = "Để sau";
        public const string Verified = "Doanh nghiệp đã xác minh trên Support Hub AI.";
        const string CallerWarning = "Chỉ đồng ý nếu đúng người bạn đang gọi điện. Ngân hàng, công an, Support Hub không bao giờ gọi điện xin mã.";
        /// <summary>
        /// ConnectWithScreen and ConnectOnly are the first two button positions of ConnectChoice;
        /// its third button, Refuse, is index 2 and has no constant.
        /// </summary>
        public const int ConnectWithScreen = 0;
        public const int ConnectOnly = 1;
        /// <summary>
        /// UpdateNow is index 0 of Update, ReportScamConfirm is index 1 of ReportScam, and
        /// PrinterCloseStop and PrinterCloseEnd are indices 0 and 1 of PrinterClose, so reordering
        /// those button arrays shifts the meaning of these values.
        /// </summary>
        public const int UpdateNow = 0;
        public const int ReportScamConfirm = 1;
        public const int PrinterCloseStop = 0;
        public const int PrinterCloseEnd = 1;

        /// <summary>
        /// Safe = 2 marks Refuse, the third button, as the harmless choice, so neither screen
        /// sharing nor a connection is picked by default.
        /// </summary>
        public static AgentAsk ConnectChoice(string who) => new AgentAsk(
            $"{Name(who)} muốn hỗ trợ máy này",
            Verified + "\n" + CallerWarning,
            new[] { "Cho xem màn hình", "Chỉ kết nối", Refuse })
        {
            Why = "Hình không ghi lại, ô mật khẩu được che; dừng bất cứ lúc nào. Điều khiển chuột vẫn hỏi riêng.",
            Safe = 2,
        };

        public static AgentAsk Connect(string who) => Permission(
            $"{Name(who)} muốn kết nối máy này để hỗ trợ bạn",
            Verified + "\n" + CallerWarning,
            "Sau khi kết nối, mỗi việc (xem màn hình, cài máy in, điều khiển chuột) vẫn hỏi bạn trước khi làm.");

        public static AgentAsk Screen(string viewer) => Permission(
            $"{Name(viewer)} muốn xem màn hình của bạn",
            "Chỉ xem — nhân viên không điều khiển được máy của bạn.",
            "Hình chỉ truyền trực tiếp, không ghi lại. Ô mật khẩu được che tự động; bạn có thể tạm dừng hoặc dừng bất cứ lúc nào.");

        public static AgentAsk Control(string viewer) => Permission(
            $"{Name(viewer)} muốn điều khiển chuột và bàn phím máy của bạn",
            "Nhân viên sẽ dùng chuột và bàn phím trên máy của bạn.",
            "Bạn vẫn thấy mọi thao tác và lấy lại quyền bất cứ lúc nào bằng nút \"Thu hồi điều khiển\" trên thanh chia sẻ.");

        /// <summary>
        /// A blank or whitespace label falls back to a generic title; any other label is trimmed
        /// and used as the title.
        /// </summary>
        public static AgentAsk Command(string label) => Permission(
            string.IsNullOrWhiteSpace(label) ? "Thay đổi trên máy của bạn" : label.Trim(),
            "Nhân viên hỗ trợ cần thay đổi máy của bạn để làm việc này.",
            "Chỉ bấm Đồng ý nếu đúng thao tác bạn đang cần.");

        /// <summary>
        /// Shared by Connect, Screen, Control and Command: Allow at 0, Refuse at 1, and Safe = 1 so
        /// that refusing is the harmless choice.
        /// </summary>
        static AgentAsk Permission(string title, string message, string why) => new AgentAsk(
            title, message, new[] { Allow, Refuse }) { Why = why, Safe = 1 };

        /// <summary>
        /// The prompt kind is checked in this order. FreeText gives Send and Skip, IsYesNo gives
        /// Yes, No and Skip, and anything else gives the option labels followed by Skip. With 5
        /// total options of which 3 are shown, Why says only the first 3 of 5 are displayed. Safe =
        /// list.Count - 1 always points at Skip, and only the free-text form asks for text input.
        /// </summary>
        public static AgentAsk Prompt(CustomerPrompt prompt) {
            if (prompt == null) throw new ArgumentNullException(nameof(prompt));
            var list = new List<string>();
            string why;
            if (prompt.FreeText) {
                list.Add("Gửi");
                why = "Gõ câu trả lời rồi bấm Gửi.";
            } else if (prompt.IsYesNo) {
                list.Add("Có");
                list.Add("Không");
                why = "Chọn Có hoặc Không.";
            } else {
                foreach (var o in prompt.Options) list.Add(o.Label);
                why = "Bấm vào một lựa chọn để trả lời.";
                if (prompt.TotalOptions > prompt.Options.Count) {
                    why += " Chỉ hiển thị " + prompt.Options.Count + " lựa chọn đầu tiên trong " + prompt.TotalOptions + ".";
                }
            }
            list.Add(Skip);
            return new AgentAsk("Nhân viên hỗ trợ hỏi bạn", prompt.Text, list) {
                Why = why,
                Safe = list.Count - 1,
                Input = prompt.FreeText ? AgentAskInput.Text : AgentAskInput.None,
            };
        }

        /// <summary>
        /// Trả lời ứng với nút được bấm. <see cref="PromptReply.None"/> khi nút đó không phải câu trả lời thật
        /// hoặc ô nhập để trống.
        /// </summary>
        public static PromptReply PromptReplyFor(CustomerPrompt prompt, AgentAnswer answer) {
            if (prompt == null) throw new ArgumentNullException(nameof(prompt));
            // A null answer counts as index -1, so it and any negative index return
            // PromptReply.None before the prompt kind is checked.
            var index = answer?.Index ?? -1;
            if (index < 0) return PromptReply.None;
            if (prompt.FreeText) {
                var typed = answer.Text?.Trim();
                // Only the Send button (index 0) with non-blank trimmed text counts; Skip at index
                // 1 or an empty box gives None.
                if (index != 0 || string.IsNullOrEmpty(typed)) return PromptReply.None;
                return PromptReply.Typed(typed);
            }
            // This follows Prompt's order: 0 is Yes, 1 is No, and 2, the Skip button, falls
            // through to None.
            if (prompt.IsYesNo) return index == 1 ? PromptReply.Chose(CustomerPrompt.NoId) : index == 0 ? PromptReply.Chose(CustomerPrompt.YesId) : PromptReply.None;
            // Skip comes right after the options. With 3 options, Skip is index 3, fails the 3 < 3
            // check and gives None. Other indices return the option's Id, not its label.
            return index < prompt.Options.Count ? PromptReply.Chose(prompt.Options[index].Id) : PromptReply.None;
        }

        /// <summary>
        /// A blank version shows "?" and a blank reason falls back to a generic message; Safe = 1
        /// makes Later the harmless choice.
        /// </summary>
        public static AgentAsk Update(string version, string reason) => new AgentAsk(
            "Có bản mới " + (string.IsNullOrWhiteSpace(version) ? "?" : version.Trim()),
            string.IsNullOrWhiteSpace(reason) ? "Đã có bản mới của ứng dụng." : reason.Trim(),
            new[] { "Cập nhật ngay", Later })
        {
            Why = "Cập nhật ngay thì ứng dụng sẽ đóng và mở lại, và bạn nên mở lại sau khi cài xong.",
            Safe = 1,
        };

        /// <summary>
        /// This is a single-button notice. A blank problem text is replaced by a generic one before
        /// the fixed connection steps are appended.
        /// </summary>
        public static AgentAsk NoSession(string problem) => new AgentAsk(
            "Chưa kết nối được",
            (string.IsNullOrWhiteSpace(problem) ? "Ứng dụng chưa có đủ thông tin để kết nối." : problem.Trim()) + "\n\n"
            + "Cách kết nối đúng:\n"
            + "1. Nhờ nhân viên hỗ trợ gửi link tải.\n"
            + "2. Bấm \"Kết nối với nhân viên hỗ trợ\" trên trang đó.\n"
            + "Ứng dụng sẽ tự mở và tự kết nối — không cần nhập mã.",
            new[] { "Đóng" });

        /// <summary>"Đây không phải người tôi cần hỗ trợ." Người dùng có công cụ để bảo vệ mình.</summary>
        public static AgentAsk ReportScam() => new AgentAsk(
            "Báo lừa đảo?",
            "Báo cho Support Hub AI rằng người này không phải người bạn cần hỗ trợ? Mã sẽ huỷ ngay, không ai vào được máy này.",
            new[] { "Không báo, quay lại", "Báo lừa đảo, huỷ mã" })
        { Safe = 0 };

        public static AgentAsk Privacy() => new AgentAsk(
            "Quyền riêng tư",
            "Ứng dụng Hỗ trợ từ xa chỉ làm việc khi cửa sổ này mở và bạn đã nhập mã.\n\n" +
            "• Xem màn hình: chỉ khi bạn bấm “Đồng ý”. Viền đỏ hiện suốt lúc chia sẻ; bạn tạm dừng hoặc dừng được bất cứ lúc nào.\n" +
            "• Ô mật khẩu và các chương trình được doanh nghiệp chọn che đều bị tô đen trong hình gửi đi.\n" +
            "• Điều khiển chuột và bàn phím phải xin phép riêng; bạn thu hồi được bất cứ lúc nào. Trợ lý AI không bao giờ điều khiển máy.\n" +
            "• Mọi thay đổi trên máy (cài driver, máy in…) đều hỏi bạn trước.\n" +
            "• Khi trợ lý hướng dẫn, ứng dụng chỉ biết bạn có bấm vào ô được khoanh hay không — không đọc phím bạn gõ.\n" +
            "• Hình màn hình không được lưu lại, trừ khi doanh nghiệp bật lưu ảnh các bước trợ lý AI hướng dẫn.",
            new[] { "Đã hiểu" });

        /// <summary>
        /// Safe = 2 points at the third button, going back, so the harmless choice neither stops
        /// printer setup nor ends the session.
        /// </summary>
        public static AgentAsk PrinterClose() => new AgentAsk(
            "Đóng màn Cài máy in?",
            "Bạn muốn dừng việc cài máy in, hay kết thúc cả phiên hỗ trợ?",
            new[] { "Dừng cài máy in", "Kết thúc cả phiên", "Quay lại" })
        {
            Why = "Dừng cài máy in: app dừng sau bước đang làm, nhân viên vẫn hỗ trợ bạn. Kết thúc cả phiên: ngắt kết nối và đóng ứng dụng.",
            Safe = 2,
        };

        /// <summary>
        /// Blank or whitespace names fall back to a generic staff label; other names are trimmed
        /// before they go into titles.
        /// </summary>
        static string Name(string who) => string.IsNullOrWhiteSpace(who) ? "Nhân viên hỗ trợ" : who.Trim();
    }
}
