using System.Collections.Generic;

namespace SupportAgent.Core
{
    // A printer installed on this machine: its Windows queues and, for a dual
    // printer, which queue carries labels and which carries receipts.
    public sealed class InstalledPrinter
    {
        public InstalledPrinter(string name, string driver, string port, int status,
            IReadOnlyList<string> queues, string labelQueue, string receiptQueue)
        {
            Name =name;
            Driver =driver;
            Port =port;
            Status =status;
            Queues =queues;
            LabelQueue =labelQueue;
            ReceiptQueue =receiptQueue;
        }

        public string Name { get; }
        public string Driver { get; }
        public string Port { get; }
        public int Status { get; }

        public IReadOnlyList<string> Queues { get; }

        public string LabelQueue { get; }
        public string ReceiptQueue { get; }

        /// <summary>
        /// A dual printer has both a label queue and a receipt queue.
        /// </summary>
        public bool IsDualPair =>LabelQueue !=null &&ReceiptQueue !=null;

        // The label queue when there is one, otherwise the first queue.
        public string MainQueue =>LabelQueue ??Queues[0];

        public string StatusText => InstalledPrinters.StatusText(Status);
    }
}
