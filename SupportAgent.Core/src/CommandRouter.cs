namespace SupportAgent.Core
{
    using System;
    using System.Collections.Generic;

    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Drives one COMMAND end to end: acknowledge it (STATUS), decide whether the customer must
    /// be asked, run it under a hard deadline, and always send exactly one RESULT.
    /// </summary>
    public sealed class CommandRouter
    {
        /// <summary>
        /// Executes a known command type; the router never calls it before consent is settled.
        /// </summary>
        private readonly ICommandExecutor _executor;
        private readonly IConsentPrompt _consent;
        private readonly object _sync = new object();
        /// <summary>
        /// Maps command id to its live registration so Cancel can find the token source. Guarded by
        /// _sync.
        /// </summary>
        private readonly Dictionary<int, RunningCommand> _running = new Dictionary<int, RunningCommand>();

        public CommandRouter(ICommandExecutor executor, IConsentPrompt consent)
        {
            _executor = executor ?? throw new ArgumentNullException("executor");
            _consent = consent ?? throw new ArgumentNullException("consent");
        }

        /// <summary>
        /// Runs the command to its terminal RESULT. Failures are sent as FAILED RESULT frames,
        /// not thrown.
        /// </summary>
        public async Task HandleAsync(ServerFrame frame, Func<string, Task> send, CancellationToken sessionToken)
        {
            string type = frame.Command;
            int id = frame.CommandId;
            if (string.IsNullOrEmpty(type))
            {
                // Empty command names still get exactly one RESULT so the server can close out the
                // id.
                await send(AgentFrames.Result(id, false, "failed", null, "UNKNOWN_ERROR", "Máy chủ gửi một lệnh không có tên lệnh.")).ConfigureAwait(false);
                return;
            }
            // Only after the empty check: LabelFor throws on a null type.
            string label = CommandRegistry.LabelFor(type);
            // Unknown types are refused before any STATUS or consent, so the customer is never
            // asked about them.
            if (!CommandRegistry.IsKnown(type))
            {
                await send(AgentFrames.Result(id, false, "failed", null, "UNKNOWN_ERROR", "Máy chủ yêu cầu một lệnh mà bản agent này không biết: " + type)).ConfigureAwait(false);
                return;
            }

            // Linked to the session token: a session shutdown cancels consent and execution alike.
            using (var source = CancellationTokenSource.CreateLinkedTokenSource(sessionToken))
            {
                var running = new RunningCommand(source);
                lock (_sync)
                {
                    // A replayed COMMAND frame can reuse a predecessor's numeric id before that
                    // predecessor has reached its cleanup. The newest registration always wins, so a
                    // later Cancel on this id finds only it, and the finally block only removes its
                    // own entry. The predecessor's source stays its own: it still uses it and
                    // disposes it itself.
                    _running[id] = running;
                }

                try
                {
                    if (CommandRegistry.NeedsConsent(type))
                    {
                        // STATUS goes out before the prompt so the server shows the wait as the
                        // customer's, not the agent's.
                        await send(AgentFrames.Status(id, "WAITING_FOR_USER")).ConfigureAwait(false);
                        bool allowed;
                        // The deadline is not armed yet, so waiting for the customer does not
                        // consume the command budget.
                        try { allowed = await _consent.AskAsync(type, label, source.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException)
                        {
                            // Cancellation while the prompt is open is reported as an operator
                            // cancel, even when the session token caused it.
                            await SendCancelledAsync(send, id).ConfigureAwait(false);
                            return;
                        }
                        if (!allowed)
                        {
                            await send(AgentFrames.Result(id, false, "failed", null, "USER_DENIED", "Khách đã từ chối cho phép thực hiện: " + label)).ConfigureAwait(false);
                            return;
                        }
                    }

                    await send(AgentFrames.Status(id, "RUNNING")).ConfigureAwait(false);
                    var timeoutMs = CommandRegistry.TimeoutMs(type);
                    // Armed only after consent. Example: RUN_PRINTER_SETUP gets 1200000 ms, about
                    // 20 minutes of execution.
                    source.CancelAfter(timeoutMs);

                    CommandExecution execution;
                    try { execution = await _executor.ExecuteAsync(type, frame.Params, source.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        // Session cancellation is rethrown so the outer catch reports it as a
                        // cancel, not as a timeout.
                        if (sessionToken.IsCancellationRequested) throw;
                        // Distinguishes an operator CANCEL_COMMAND from the deadline; both cancel
                        // the same linked source.
                        if (running.CancelRequested)
                        {
                            await SendCancelledAsync(send, id).ConfigureAwait(false);
                            return;
                        }
                        // The message shows the budget in whole seconds, e.g. 180000 ms gives "180
                        // giây".
                        await send(AgentFrames.Result(id, false, "failed", null, "COMMAND_TIMEOUT", "Hết thời gian chờ (" + (timeoutMs / 1000) + " giây): " + label)).ConfigureAwait(false);
                        return;
                    }

                    // Status text follows execution.Success; the executor's data or error fields
                    // are passed through untouched.
                    await send(AgentFrames.Result(id, execution.Success, execution.Success ? "success" : "failed",
                        execution.Data, execution.ErrorCode, execution.ErrorMessage)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    await SendCancelledAsync(send, id).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Any other exception, including a throwing send, becomes one UNKNOWN_ERROR
                    // RESULT; if that send throws too, the exception escapes.
                    await send(AgentFrames.Result(id, false, "failed", null, "UNKNOWN_ERROR",
                        "Agent gặp lỗi không lường trước: " + e.Message)).ConfigureAwait(false);
                }
                finally
                {
                    lock (_sync)
                    {
                        RunningCommand current;
                        // Removes only its own registration, so a replacement that reused the id
                        // keeps its entry.
                        if (_running.TryGetValue(id, out current) && ReferenceEquals(current, running))
                            _running.Remove(id);
                    }
                }
            }
        }

        /// <summary>Cancels a running command in response to CANCEL_COMMAND. A no-op for unknown
        /// ids -- the command may have already finished and its RESULT may be in flight.</summary>
        public void Cancel(int commandId)
        {
            RunningCommand running;
            lock (_sync)
            {
                _running.TryGetValue(commandId, out running);
                // Flag set under the lock before Cancel, so HandleAsync's timeout check sees it as
                // requested.
                if (running != null) running.CancelRequested = true;
            }
            // Unknown or finished ids are ignored; no RESULT is sent from here.
            if (running == null) return;
            // Dispose can race the cleanup. CancelRequested was set under the lock above, so
            // HandleAsync still reports the command as cancelled.
            try { running.Source.Cancel(); } catch (ObjectDisposedException) { }
        }

        private static Task SendCancelledAsync(Func<string, Task> send, int commandId)
        {
            // Cancel results carry no error code, unlike every other failure.
            return send(AgentFrames.Result(commandId, false, "failed", null, null, "Người vận hành đã huỷ lệnh này."));
        }

        /// <summary>
        /// Pairs a command's token source with whether the operator asked for the cancellation.
        /// </summary>
        private sealed class RunningCommand
        {
            public RunningCommand(CancellationTokenSource source) { Source = source; }
            public CancellationTokenSource Source { get; }

            /// <summary>True when the operator cancelled us. A linked-token cancellation we did
            /// NOT ask for (our own deadline) leaves this false so it reports as COMMAND_TIMEOUT.</summary>
            public bool CancelRequested { get; set; }
        }
    }
}
