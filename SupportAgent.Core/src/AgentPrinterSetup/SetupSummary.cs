/*
 * Holds the results of a printer setup run. Each outcome records one step's printer, success,
 * detail text and whether the step was a printer. The summary works out installed printers, failed
 * steps and the restart flag from that list again on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SupportAgent.Core.AgentPrinterSetup
{
    /// <summary>One setup step's result.</summary>
    public sealed class AgentSetupOutcome
    {
        public AgentSetupOutcome(string printer, bool ok, string detail, bool isPrinter)
        {
            Printer = printer;
            Ok = ok;
            Detail = detail;
            IsPrinter = isPrinter;
        }

        public string Printer { get; }
        public bool Ok { get; }
        public string Detail { get; }
        public bool IsPrinter { get; }

        /// <summary>
        /// True when the detail text contains this fixed phrase. The match is ordinal and
        /// case-sensitive, so other wording is not recognised.
        /// </summary>
        public bool NeedsRestart =>
            Detail.Contains("Windows yêu cầu khởi động lại máy.");
    }

    /// <summary>The results of a setup run: which printers were installed, which steps
    /// failed, and whether a restart is needed.</summary>
    public sealed class AgentSetupSummary
    {
        public AgentSetupSummary(IReadOnlyList<AgentSetupOutcome> outcomes,
            string? madeDefault, bool sessionEnded)
        {
            Outcomes = outcomes;
            MadeDefault = madeDefault;
            SessionEnded = sessionEnded;
        }

        public IReadOnlyList<AgentSetupOutcome> Outcomes { get; }
        public string? MadeDefault { get; }

        public bool SessionEnded { get; }
        /// <summary>
        /// A successful step that is not a printer appears in neither Installed nor Failed.
        /// </summary>
        public IEnumerable<AgentSetupOutcome> Installed =>
            Outcomes.Where(o => o.Ok && o.IsPrinter);
        public IEnumerable<AgentSetupOutcome> Failed =>
            Outcomes.Where(o => !o.Ok);
        /// <summary>
        /// A failed step never asks for a restart, even when its detail contains the phrase.
        /// </summary>
        public bool NeedsRestart => Outcomes.Any(o => o.Ok && o.NeedsRestart);
    }
}
