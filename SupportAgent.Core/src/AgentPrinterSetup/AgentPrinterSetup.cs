using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core.AgentPrinterSetup
{
    /// <summary>
    /// One find -> one card. The customer gets an icon, a printer name,
    /// and a single button.
    ///
    /// <see cref="Open"/> is deliberately separate from <see cref="Action"/>. A
    /// card with nothing to install can still have something to open - an
    /// already-working receipt printer, its cash box, a test page - so the card
    /// shows one obvious button and the rest are reached by clicking the card.
    /// </summary>
    public sealed class AgentCard
    {
        /// <summary>
        /// Title, subtitle and chip are stored as given; the card does no checking, so a null here
        /// reaches the painter unchanged.
        /// </summary>
        public AgentCard(AgentCardKind kind, string title, string subtitle,
            string chip, AgentCardTone tone)
        {
            Kind = kind;
            Title = title;
            Subtitle = subtitle;
            Chip = chip;
            Tone = tone;
        }

        public AgentCardKind Kind { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public string Chip { get; }
        public AgentCardTone Tone { get; }

        /// <summary>The one button. Null on a card with nothing to install.</summary>
        public string ActionText { get; set; }
        /// <summary>
        /// Only Action and Open are invoked; a card with both null is painted but does nothing when
        /// clicked.
        /// </summary>
        public Func<Task> Action { get; set; }

        /// <summary>
        /// What clicking anywhere on the card does when <see cref="Action"/> is null.
        /// </summary>
        public Func<Task> Open { get; set; }

        /// <summary>
        /// When non-None, picking the card first shows how to load paper.
        /// </summary>
        public PaperLoadKind Guide { get; set; } = PaperLoadKind.None;
        /// <summary>Optional heading for the guide.</summary>
        public string GuideTitle { get; set; }
        /// <summary>Optional caution under the guide heading.</summary>
        public string GuideText { get; set; }
    }

    /// <summary>A footer button the engineer asked for at this point.</summary>
    public sealed class AgentButton
    {
        public AgentButton(string text, Func<Task> action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Func<Task> Action { get; }
    }

    public sealed class AgentScreenState
    {
        public AgentScreenState(AgentScreen screen, string title, string text,
            IReadOnlyList<AgentCard> cards, IReadOnlyList<AgentButton> buttons)
        {
            Screen = screen;
            Title = title;
            Text = text;
            Cards = cards;
            Buttons = buttons;
        }

        public AgentScreen Screen { get; }
        public string Title { get; }
        public string Text { get; }

        /// <summary>
        /// Shows <see cref="Text"/> as a calm advisory instead of a hard red
        /// error. A finished setup that stopped at "this computer printed,
        /// without drivers" is a suggestion, not a failure.
        /// </summary>
        public bool TextIsWarning { get; set; }

        public IReadOnlyList<AgentCard> Cards { get; }
        public IReadOnlyList<AgentButton> Buttons { get; }
    }

    /// <summary>
    /// A question for the customer. Every ask says what the engineer thinks and
    /// what happens if they said nothing.
    /// </summary>
    public sealed class AgentAsk
    {
        /// <summary>
        /// Starts as an empty array rather than null, so code that walks Choices works on an ask
        /// that never set it.
        /// </summary>
        public IReadOnlyList<string> Choices { get; set; } = new string[0];

        /// <summary>Index the radio group is drawn on. -1 draws nothing selected.</summary>
        public int Selected { get; set; } = -1;

        /// <summary>
        /// Options is stored as given. When it is empty the popup shows a text box shaped by Input
        /// instead of buttons.
        /// </summary>
        public AgentAsk(string title, string message, IReadOnlyList<string> options)
        {
            Title = title;
            Message = message;
            Options = options;
        }

        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Options { get; }

        /// <summary>One line saying why the engineer thinks this is the call.</summary>
        public string Why { get; set; }
        /// <summary>
        /// Index of the answer that leaves things exactly as they are.
        /// </summary>
        public int Safe { get; set; }

        /// <summary>
        /// What the text box accepts. Only meaningful when Options is empty.
        /// </summary>
        public AgentAskInput Input { get; set; } = AgentAskInput.None;
    }

    /// <summary>One answer from a popup form.</summary>
    public sealed class AgentAnswer
    {
        /// <summary>
        /// Index is the button picked, Text is the text box content and Selected is the radio
        /// index; any of them may be unset.
        /// </summary>
        public AgentAnswer(int index, string text, int selected)
        {
            Index = index;
            Text = text;
            Selected = selected;
        }

        public int Index { get; }
        public string Text { get; }
        public int Selected { get; }

        /// <summary>What a closed, abandoned or timed-out form reports.</summary>
        public static readonly AgentAnswer Skipped = new AgentAnswer(-1, null, -1);
    }

    public enum AgentScreen
    {
        Scanning,
        Cards,
        NothingFound,
        Done,
    }

    /// <summary>What the engineer asked for, before a machine is involved.</summary>
    public enum AgentSetupMode
    {
        /// <summary>Decide everything: whether to install, add, or fix something.</summary>
        Setup,
        /// <summary>Make sure a brand new printer is added and works. Install only what that takes.</summary>
        Printer,
        /// <summary>Something already printed once. Do not add, rename or reinstall anything.</summary>
        Fix,
    }

    /// <summary>
    /// How the popup collects its answer.
    /// </summary>
    public enum AgentAskInput
    {
        None,
        Text,
        Choice,
        Orientation,
    }

    /// <summary>
    /// The small icon the customer sees first.
    /// </summary>
    public enum AgentCardKind
    {
        Receipt,
        Label,
        Office,
        Cable,
        Installer,
    }

    /// <summary>
    /// How a card is painted.
    /// </summary>
    public enum AgentCardTone
    {
        /// <summary>Connected and ready - "tap to use it". Green.</summary>
        Ok,
        /// <summary>Something needs connecting or choosing - amber.</summary>
        Warn,
        Error,
        /// <summary>Already saved or already done. Grey.</summary>
        Busy,
        /// <summary>The emphasised choice - indigo.</summary>
        Accent,
        Muted,
    }

    /// <summary>
    /// Everything the agent-driven setup reads from, kept behind one
    /// interface so the popup can be rehearsed without a till full of
    /// printers. <see cref="SupportAgent.Core.AgentPrinterSetup.DemoPrinterMachine"/>
    /// is the one the tests use.
    /// </summary>
    public interface IAgentSetupHost
    {
        /// <summary>
        /// A closed, abandoned or timed-out form is expected to come back as AgentAnswer.Skipped
        /// rather than throw.
        /// </summary>
        Task<AgentAnswer> AskAsync(AgentAsk ask, CancellationToken cancellationToken);
        void Show(AgentScreenState state);
        void Activity(bool busy, string title, string detail, double? progress);
        void Log(string line);
        /// <summary>Folder Browser Dialog. Returns null when cancelled.</summary>
        Task<string> PickFolderAsync(string description);
        void OpenUrl(string url);
    }

    /// <summary>
    /// Every system call setup makes, behind one seam.
    /// <see cref="SupportAgent.Core.AgentPrinterSetup.DemoPrinterMachine"/>
    /// drives the same code path with invented printers so the popup can be
    /// rehearsed on a machine with no printer on it.
    /// </summary>
    public interface IAgentPrinterMachine
    {
        /// <summary>
        /// The discovery result carries "usbPortsFree" and "candidates" arrays; the demo machine
        /// shows the shape each candidate takes.
        /// </summary>
        Task<JObject> DiscoverPrintersAsync();
        Task<List<SerialDevice>> ListSerialDevicesAsync();
        Task<JObject> DetectPrintersAsync();
        LocalDrivers ScanLocalDrivers(string folder);
        Task<Dictionary<string, List<string>>> ReadPrinterHardwareIdsAsync();
        Task<HealthFacts> ReadPrinterHealthAsync(bool rescan);
        Task<LanScanResult> FindLanPrintersAsync();
        Task<LanFound> ProbeHostAsync(string address);
        Task<List<string>> OpenOnAsync(IEnumerable<string> hosts);
        Task<JObject> ScanNetworkAsync();
        Task<PaperState?> ReadPaperStateAsync(string address);
        Task<bool> CanConnectAsync(string host, int port);
        Task<bool> AnswersAsync(string address);
        Task<List<string>> ReadArpHostsAsync();
        Task<WiredAdapter> ReadWiredAdapterAsync();
        List<string> LocalAddresses(int max);
        Task<Dictionary<string, CloudMatch>> LookupAsync(IReadOnlyList<CloudQuery> queries);
        Task<JObject> FetchAndInstallAsync(CloudMatch match);
        Task<JObject> InstallDriverInfAsync(string infPath);
        Task EnsureComPortAsync(string portName);
        Task<JObject> AddPrinterAsync(string printerName, string portName,
            string driverName, string portAddress);
        Task<JObject> ListPaperSizesAsync(string printer);
        Task SetPaperSizeAsync(string printer, string token, string media,
            double? marginInches, string orientation);
        Task PrintSampleAsync(string printer, string kind, int across);
        Task PrintTestPageAsync(string printer);
        /// <summary>
        /// A null result means the current page size could not be read.
        /// </summary>
        Task<(double widthMm, double heightMm)?> ReadCurrentPageMmAsync(string printer);
        Task<string> ReadDefaultPrinterAsync();
        Task SetDefaultPrinterAsync(string printer);
        Task RenamePrinterAsync(string printer, string newName);
        Task DuplicatePrinterAsync(string printer, string newName);
        Task<JObject> ReadOrientationAsync(string printer);
        Task<JObject> SetOrientationAsync(string printer, string orientation);
        Task StartSpoolerAsync();
        Task RestartSpoolerAsync();
        Task RestartDeviceAsync(string instanceId);
        Task ChangePrinterPortAsync(string printer, string port);
        Task MovePrinterToAddressAsync(string printer, string address);
        Task SetPrinterOnlineAsync(string printer);
        Task ClearPrintQueueAsync(string printer);
        Task ChangePrinterDriverAsync(string printer, string driver);
        Task RemovePrinterAsync(string printer);
        Task AddTemporaryAddressAsync(int interfaceIndex, string address);
        Task RemoveTemporaryAddressAsync(int interfaceIndex, string address);
        Task<bool> SendSetIpAsync(string printer, string newAddress);
        /// <summary>Exit code of whatever the vendor installer said.</summary>
        Task<int> RunVendorInstallerAsync(string path);
        List<string> TakePublisherNotes();
    }
}
