using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.Core;
using Agent = SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App
{
    /// <summary>
    /// The customer's yes or no to what the staff wants to do on this machine, asked as a card in
    /// the main window. No window, or no answer in time, is a no.
    /// </summary>
    internal sealed class DesktopConsentPrompt : IConsentPrompt
    {
        // The printer setup asks on its own page, which stays up for the run it allows.
        public Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken)
            => command == "RUN_PRINTER_SETUP" ? PrinterSetup.PrinterSetupSession.Shared.AskConsentAsync(cancellationToken)
                : AllowedAsync(AgentAsks.Command(label), cancellationToken);

        /// <summary>The answer index: <see cref="AgentAsks.ConnectWithScreen"/>,
        /// <see cref="AgentAsks.ConnectOnly"/>, or the refusal (also what a timeout gives).</summary>
        public static async Task<int> AskConnectChoiceAsync(string who, CancellationToken cancellationToken)
        {
            var answer = await AgentForm.AskLiveAsync(AgentAsks.ConnectChoice(who), AskKind.Permission,
                AskQueue.PermissionTimeout, cancellationToken).ConfigureAwait(false);
            return answer.Index;
        }

        public static Task<bool> AskScreenAsync(string viewer, CancellationToken cancellationToken)
            => AllowedAsync(AgentAsks.Screen(viewer), cancellationToken);

        public static Task<bool> AskControlAsync(string viewer, CancellationToken cancellationToken)
            => AllowedAsync(AgentAsks.Control(viewer), cancellationToken);

        // A permission card puts Allow first.
        private static async Task<bool> AllowedAsync(Agent.AgentAsk ask, CancellationToken cancellationToken)
        {
            var answer = await AgentForm.AskLiveAsync(ask, AskKind.Permission, AskQueue.PermissionTimeout, cancellationToken)
                .ConfigureAwait(false);
            return answer.Index == 0;
        }
    }

    /// <summary>A staff question put to the customer in the main window, answered before the
    /// staff side stops waiting for it.</summary>
    internal sealed class DesktopCustomerPrompt : ICustomerPrompt
    {
        public async Task<PromptReply> AskAsync(CustomerPrompt prompt, CancellationToken cancellationToken)
        {
            var answer = await AgentForm.AskLiveAsync(AgentAsks.Prompt(prompt), AskKind.Question,
                AskQueue.PromptTimeout(prompt.TimeoutMs), cancellationToken).ConfigureAwait(false);
            return AgentAsks.PromptReplyFor(prompt, answer);
        }
    }

    /// <summary>Offers a downloaded update in the window; true when the customer wants it now.</summary>
    internal static class UpdatePrompt
    {
        // The owner is the main window, which asks inside itself.
        public static async Task<bool> AskAsync(IWin32Window owner, string version, string reason)
        {
            var answer = await ((AgentForm)owner).AskAsync(AgentAsks.Update(version, reason), AskKind.Question,
                AskQueue.UpdateTimeout, CancellationToken.None).ConfigureAwait(false);
            return answer.Index == AgentAsks.UpdateNow;
        }
    }

    /// <summary>Tells the customer why no session can start, until they close the notice.</summary>
    internal static class NoSessionPrompt
    {
        public static Task ShowAsync(IWin32Window owner, string problem)
            => ((AgentForm)owner).AskAsync(AgentAsks.NoSession(problem), AskKind.Notice, null, CancellationToken.None);
    }
}
