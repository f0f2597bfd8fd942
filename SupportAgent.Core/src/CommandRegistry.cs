namespace SupportAgent.Core
{
    using System.Collections.Generic;
    using System;

    /// <summary>
    /// The agent's declarative command catalog. The server decides which command to send; the
    /// agent only needs to know how to execute it, how long to allow, and whether it must first
    /// ask the customer. Consent is enforced locally, whatever the server sends.
    /// </summary>
    public static class CommandRegistry
    {
        /// <summary>Every command type this agent knows how to execute.</summary>
        public static readonly string[] Types =
        {
            "GET_SYSTEM_INFO", "DETECT_PRINTER", "DIAGNOSE_PRINTER", "DISCOVER_PRINTERS",
            "INSTALL_PRINTER_DRIVER", "ADD_PRINTER", "CHANGE_PRINTER_PORT",
            "RESTART_PRINT_SPOOLER", "PRINT_TEST_PAGE", "SET_DEFAULT_PRINTER",
            "CLEAR_PRINT_QUEUE", "LIST_PAPER_SIZES", "SET_PAPER_SIZE",
            "SET_PRINTER_ONLINE", "PRINT_SAMPLE", "RENAME_PRINTER", "DUPLICATE_PRINTER",
            "CREATE_PRINT_SHORTCUT", "DISCOVER_POS_PRINTERS", "RUN_PRINTER_SETUP"
        };

        /// <summary>Customer-facing Vietnamese label for each command. Keep it calm and short --
        /// the customer reads this on the consent prompt.</summary>
        public static readonly IReadOnlyDictionary<string, string> Labels =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "GET_SYSTEM_INFO", "Kiểm tra thông tin máy" },
                { "DETECT_PRINTER", "Tìm máy in" },
                { "DIAGNOSE_PRINTER", "Chẩn đoán máy in" },
                { "DISCOVER_PRINTERS", "Dò máy in trên USB và mạng" },
                { "INSTALL_PRINTER_DRIVER", "Cài driver máy in" },
                { "ADD_PRINTER", "Thêm máy in mới" },
                { "CHANGE_PRINTER_PORT", "Đổi cổng máy in" },
                { "RESTART_PRINT_SPOOLER", "Khởi động lại Print Spooler" },
                { "PRINT_TEST_PAGE", "In trang thử" },
                { "SET_DEFAULT_PRINTER", "Đặt máy in mặc định" },
                { "CLEAR_PRINT_QUEUE", "Xoá lệnh in bị kẹt" },
                { "LIST_PAPER_SIZES", "Xem các khổ giấy máy in hỗ trợ" },
                { "SET_PAPER_SIZE", "Đặt khổ giấy máy in" },
                { "SET_PRINTER_ONLINE", "Bật lại máy in đang offline" },
                { "PRINT_SAMPLE", "In mẫu tem / hóa đơn" },
                { "RENAME_PRINTER", "Đổi tên máy in" },
                { "DUPLICATE_PRINTER", "Tạo thêm máy in cho cùng thiết bị" },
                { "CREATE_PRINT_SHORTCUT", "Tạo biểu tượng bán hàng in nhanh" },
                { "DISCOVER_POS_PRINTERS", "Dò máy in bill trên cổng COM và mạng của cửa hàng (chỉ đọc, không thay đổi gì)" },
                { "RUN_PRINTER_SETUP", "Cài máy in trên màn hình của khách (tìm, cài driver, in thử, khổ giấy)" }
            };

        /// <summary>
        /// Stable machine-readable codes for RESULT.errorCode. "COMMAND_TIMEOUT" covers the
        /// per-command deadline; the human message names the operation, not the mechanism.
        /// </summary>
        public static readonly string[] ErrorCodes =
        {
            "SESSION_NOT_FOUND", "SESSION_EXPIRED", "AGENT_NOT_CONNECTED", "UNSUPPORTED_OS",
            "UNSUPPORTED_ARCHITECTURE", "PRINTER_NOT_FOUND", "PORT_NOT_FOUND",
            "UNSUPPORTED_PRINTER", "DRIVER_NOT_FOUND", "DRIVER_DOWNLOAD_FAILED",
            "DRIVER_HASH_MISMATCH", "ADMIN_PERMISSION_REQUIRED", "USER_DENIED",
            "DRIVER_INSTALL_FAILED", "SPOOLER_RESTART_FAILED", "PRINT_TEST_FAILED",
            "COMMAND_TIMEOUT", "UNKNOWN_ERROR"
        };

        /// <summary>
        /// Per-command execution budget in milliseconds. Read-only queries get 30s, changes that
        /// touch the spooler or print get up to a minute, driver installs 3 minutes, and the
        /// guided on-screen setup 20 minutes.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> TimeoutsMs =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "GET_SYSTEM_INFO", 30000 },
                { "DETECT_PRINTER", 30000 },
                { "DIAGNOSE_PRINTER", 30000 },
                { "DISCOVER_PRINTERS", 90000 },
                { "INSTALL_PRINTER_DRIVER", 180000 },
                { "ADD_PRINTER", 60000 },
                { "CHANGE_PRINTER_PORT", 30000 },
                { "RESTART_PRINT_SPOOLER", 30000 },
                { "PRINT_TEST_PAGE", 60000 },
                { "SET_DEFAULT_PRINTER", 30000 },
                { "CLEAR_PRINT_QUEUE", 60000 },
                { "LIST_PAPER_SIZES", 30000 },
                { "SET_PAPER_SIZE", 45000 },
                { "SET_PRINTER_ONLINE", 30000 },
                { "PRINT_SAMPLE", 60000 },
                { "RENAME_PRINTER", 30000 },
                { "DUPLICATE_PRINTER", 60000 },
                { "CREATE_PRINT_SHORTCUT", 45000 },
                { "DISCOVER_POS_PRINTERS", 90000 },
                { "RUN_PRINTER_SETUP", 1200000 }
            };

        /// <summary>Configuration changes need the customer's OK; reading state does not.</summary>
        public static readonly IReadOnlyDictionary<string, bool> RequiresConsent =
            new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                { "GET_SYSTEM_INFO", false },
                { "DETECT_PRINTER", false },
                { "DIAGNOSE_PRINTER", false },
                { "DISCOVER_PRINTERS", false },
                { "INSTALL_PRINTER_DRIVER", true },
                { "ADD_PRINTER", true },
                { "CHANGE_PRINTER_PORT", true },
                { "RESTART_PRINT_SPOOLER", true },
                { "PRINT_TEST_PAGE", true },
                { "SET_DEFAULT_PRINTER", true },
                { "CLEAR_PRINT_QUEUE", true },
                { "LIST_PAPER_SIZES", false },
                { "SET_PAPER_SIZE", true },
                { "SET_PRINTER_ONLINE", true },
                { "PRINT_SAMPLE", true },
                { "RENAME_PRINTER", true },
                { "DUPLICATE_PRINTER", true },
                { "CREATE_PRINT_SHORTCUT", true },
                { "DISCOVER_POS_PRINTERS", true },
                { "RUN_PRINTER_SETUP", true }
            };

        /// <summary>True when the agent knows a command type. Ordinal and case-sensitive --
        /// "Print_Test_Page" is not our command.</summary>
        public static bool IsKnown(string type)
        {
            // Null and empty are rejected up front so the ordinal scan below only ever compares
            // real names.
            if (string.IsNullOrEmpty(type)) return false;
            // A linear scan over twenty entries; Types, not the dictionaries, is the authority on
            // what is known.
            for (var i = 0; i < Types.Length; i++)
                if (string.Equals(Types[i], type, StringComparison.Ordinal)) return true;
            // Case differences land here: "print_test_page" is unknown even though the label
            // lookup would fall back to it.
            return false;
        }

        /// <summary>Per-command execution budget in milliseconds; 30 seconds for anything not listed.</summary>
        public static int TimeoutMs(string type)
        {
            // A type missing from TimeoutsMs gets 30000 ms, the same budget as the read-only
            // queries.
            int ms;
            // TryGetValue throws on a null key, so callers must pass a non-null type; HandleAsync
            // rejects null before calling this.
            return TimeoutsMs.TryGetValue(type, out ms) ? ms : 30000;
        }

        /// <summary>True unless the command is read-only. Unknown types default to consent -- the
        /// safe side if the vocabulary ever grows without this file.</summary>
        public static bool NeedsConsent(string type)
        {
            // Missing entries yield true: TryGetValue fails, its negation short-circuits, and
            // consent is asked.
            bool needs;
            // Example: "GET_SYSTEM_INFO" maps to false, giving false; an unlisted "FOO" gives
            // true.
            return !RequiresConsent.TryGetValue(type, out needs) || needs;
        }

        /// <summary>Customer-facing label, falling back to the type name for anything unlisted.</summary>
        public static string LabelFor(string type)
        {
            // Falls back to the raw type string, so the consent prompt never shows an empty label
            // for a non-empty type.
            string label;
            // A null type throws here; HandleAsync asks for the label only after its empty check.
            return Labels.TryGetValue(type, out label) ? label : type;
        }
    }
}
