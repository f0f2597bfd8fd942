using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// Runs the server's commands on this computer: each known command type goes to its
    /// CommandHandlers method with the arguments read from the frame's params (camelCase names
    /// of the handler's parameters), and every CommandException comes back as a failed
    /// CommandExecution with its own code. It is also the session's frame sink, for focusSetup.
    /// </summary>
    internal sealed class AgentCommandExecutor : SupportAgent.Core.ICommandExecutor, IAgentFrameSink
    {
        private readonly CommandHandlers _handlers;
        private readonly SupportAgentConfig _config;

        /// <summary>
        /// The live session's sender, null between sessions: the executor outlives them, and
        /// RUN_PRINTER_SETUP's progress lines are to go out through it.
        /// </summary>
        private Func<string, CancellationToken, Task> _send;

        public AgentCommandExecutor(PowerShellRunner runner, SupportAgentConfig config)
        {
            _handlers = new CommandHandlers(runner);
            _config = config;
        }

        public async Task<CommandExecution> ExecuteAsync(string command, JObject args, CancellationToken cancellationToken)
        {
            try
            {
                JObject data = await UntilCancelledAsync(Dispatch(command, args, cancellationToken), cancellationToken).ConfigureAwait(false);
                return CommandExecution.Ok(data);
            }
            catch (CommandException ex)
            {
                return CommandExecution.Fail(ex.ErrorCode, ex.Message);
            }
        }

        public void Attach(Func<string, CancellationToken, Task> send)
        {
            _send = send;
        }

        public bool Handle(string kind)
        {
            if (kind != "focusSetup") return false;
            PrinterSetupSession.Shared.Focus();
            return true;
        }

        /// <summary>
        /// Argument errors are thrown from here as CommandException, before any handler runs, so
        /// they reach the server as failures like the handlers' own.
        /// </summary>
        private Task<JObject> Dispatch(string command, JObject args, CancellationToken token)
        {
            switch (command)
            {
                case "GET_SYSTEM_INFO":
                    return _handlers.GetSystemInfoAsync();
                case "DETECT_PRINTER":
                    return _handlers.DetectPrintersAsync();
                case "DIAGNOSE_PRINTER":
                    // No name means "any printer" to the handler.
                    return _handlers.DiagnosePrinterAsync(Text(args, "printerName", false));
                case "DISCOVER_PRINTERS":
                    return _handlers.DiscoverPrintersAsync();
                case "INSTALL_PRINTER_DRIVER":
                    return InstallDriverAsync(args, token);
                case "ADD_PRINTER":
                    // An IPP address makes an IPP queue, which needs no port or driver of ours.
                    if (Has(args, "ippUrl"))
                        return _handlers.AddIppPrinterAsync(Text(args, "printerName", true), Text(args, "ippUrl", true));
                    return _handlers.AddPrinterAsync(Text(args, "printerName", true), Text(args, "portName", true),
                        Text(args, "driverName", false), Text(args, "portAddress", false));
                case "CHANGE_PRINTER_PORT":
                    return _handlers.ChangePrinterPortAsync(Text(args, "printerName", true), Text(args, "portName", true));
                case "RESTART_PRINT_SPOOLER":
                    return _handlers.RestartSpoolerAsync();
                case "PRINT_TEST_PAGE":
                    return _handlers.PrintTestPageAsync(Text(args, "printerName", true));
                case "SET_DEFAULT_PRINTER":
                    return _handlers.SetDefaultPrinterAsync(Text(args, "printerName", true));
                case "CLEAR_PRINT_QUEUE":
                    // No name clears every printer's queue.
                    return _handlers.ClearPrintQueueAsync(Text(args, "printerName", false));
                case "LIST_PAPER_SIZES":
                    return _handlers.ListPaperSizesAsync(Text(args, "printerName", true));
                case "SET_PAPER_SIZE":
                    return _handlers.SetPaperSizeAsync(Text(args, "printerName", true), Text(args, "paperSize", true),
                        Text(args, "media", false), Flag(args, "reversePortrait"), Number(args, "marginInches"),
                        Text(args, "orientation", false));
                case "SET_PRINTER_ONLINE":
                    return _handlers.SetPrinterOnlineAsync(Text(args, "printerName", true));
                case "PRINT_SAMPLE":
                    // One label across unless told; the handler takes 1 to 3.
                    return _handlers.PrintSampleAsync(Text(args, "printerName", true), Text(args, "kind", true),
                        Whole<int>(args, "across") ?? 1, Text(args, "title", false));
                case "RENAME_PRINTER":
                    return _handlers.RenamePrinterAsync(Text(args, "printerName", true), Text(args, "newName", true));
                case "DUPLICATE_PRINTER":
                    return _handlers.DuplicatePrinterAsync(Text(args, "printerName", true), Text(args, "newName", true));
                case "CREATE_PRINT_SHORTCUT":
                    return _handlers.CreatePrintShortcutAsync(Text(args, "printerName", true), Text(args, "shop", false));
                case "DISCOVER_POS_PRINTERS":
                    return _handlers.DiscoverPosPrintersAsync(token);
                case "RUN_PRINTER_SETUP":
                    return RunPrinterSetupAsync(args, token);
                default:
                    throw new CommandException("Bản agent này không biết lệnh: " + command, "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// The setup runs on the printer page, with the support server's driver catalogue; its
        /// progress lines reach the staff as the session's chat lines, through the sender of the
        /// session the command came in on.
        /// </summary>
        private Task<JObject> RunPrinterSetupAsync(JObject args, CancellationToken token)
        {
            Func<string, CancellationToken, Task> send = _send;
            return PrinterSetupSession.Shared.RunAsync(args, _handlers, _config.ApiBaseUrl, line =>
            {
                if (send == null) return;
                string frame = new JObject { ["type"] = "chatMessage", ["text"] = line }.ToString(Newtonsoft.Json.Formatting.None);
                // A line is not worth waiting for: a failed send only loses that line.
                _ = send(frame, token).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }, token);
        }

        /// <summary>
        /// Which of the three installs runs follows the arguments: a package of the support
        /// server (packageId), a vendor package (packageUrl), else Windows' own driver by name.
        /// </summary>
        private async Task<JObject> InstallDriverAsync(JObject args, CancellationToken token)
        {
            string model = Text(args, "model", true);
            Task<JObject> install;
            if (Has(args, "packageId"))
            {
                install = _handlers.InstallPrinterDriverFromServerAsync(model, Whole<int>(args, "packageId").Value,
                    Text(args, "downloadToken", true), _config.ApiBaseUrl, token);
            }
            else if (Has(args, "packageUrl"))
            {
                install = _handlers.InstallPrinterDriverFromPackageAsync(model, Text(args, "packageUrl", true),
                    Text(args, "sha256", true), Whole<long>(args, "sizeBytes") ?? 0, token, Text(args, "infName", false));
            }
            else
            {
                install = _handlers.InstallPrinterDriverAsync(model);
            }

            JObject installed;
            JArray notes;
            try
            {
                installed = await install.ConfigureAwait(false);
            }
            finally
            {
                // Taken whatever the outcome, also when the router has stopped waiting, so a
                // failed or abandoned install's notes never ride on a later install's result.
                notes = new JArray(_handlers.PublisherNotes);
                _handlers.PublisherNotes.Clear();
            }
            installed["publisherNotes"] = notes;
            return installed;
        }

        /// <summary>
        /// Most handlers take no token, so the command's cancellation (the operator's cancel, the
        /// router's deadline, the session's end) is raced against them: the router gets its
        /// OperationCanceledException at once, and the abandoned script ends at its own timeout.
        /// </summary>
        private static async Task<JObject> UntilCancelledAsync(Task<JObject> work, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(work, cancelled.Task).ConfigureAwait(false) != work)
                {
                    // Nobody awaits the abandoned work any more; its failure is observed here
                    // so it is not reported as unobserved.
                    _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    token.ThrowIfCancellationRequested();
                }
            }
            return await work.ConfigureAwait(false);
        }

        private static bool Has(JObject args, string name)
        {
            JToken value = args[name];
            return value != null && value.Type != JTokenType.Null;
        }

        private static string Text(JObject args, string name, bool required)
        {
            if (!Has(args, name))
            {
                if (required) throw Missing(name);
                return null;
            }
            JToken value = args[name];
            if (value.Type != JTokenType.String) throw WrongType(name, "chuỗi chữ");
            string text = (string)value;
            // A blank printer name would reach Get-Printer -Name '' and match every printer.
            if (required && text.Trim().Length == 0) throw Missing(name);
            return text;
        }

        private static T? Whole<T>(JObject args, string name) where T : struct
        {
            if (!Has(args, name)) return null;
            JToken value = args[name];
            if (value.Type != JTokenType.Integer) throw WrongType(name, "số nguyên");
            return value.Value<T>();
        }

        private static double? Number(JObject args, string name)
        {
            if (!Has(args, name)) return null;
            JToken value = args[name];
            if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float) throw WrongType(name, "số");
            return (double)value;
        }

        private static bool Flag(JObject args, string name)
        {
            if (!Has(args, name)) return false;
            JToken value = args[name];
            if (value.Type != JTokenType.Boolean) throw WrongType(name, "true hoặc false");
            return (bool)value;
        }

        private static CommandException Missing(string name)
        {
            return new CommandException("Lệnh thiếu tham số " + name + ".", "UNKNOWN_ERROR");
        }

        private static CommandException WrongType(string name, string kind)
        {
            return new CommandException("Tham số " + name + " của lệnh phải là " + kind + ".", "UNKNOWN_ERROR");
        }
    }
}
