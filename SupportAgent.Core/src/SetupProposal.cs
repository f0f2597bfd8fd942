/*
 * Holds one printer setup offer as an immutable record. The constructor stores each argument in
 * the get-only property of the same name. Hint, cloud, onboard and unidentified are optional and
 * default to null or false. SetupFunnel.OutcomeReason reads State, Preselected and Connection to
 * word the outcome. For example, NeedsDriver yields "no-driver", and an unpreselected "lan" offer
 * yields "office-lan".
 */
namespace SupportAgent.Core
{
    public sealed class SetupProposal
    {
        /// <summary>
        /// Nothing is validated, so null paths, names or driver are stored as given.
        /// </summary>
        public SetupProposal(SetupKind kind, string printerName, string connection, string address,
            string portName, string portAddress, DriverCandidate driver, string driverSource,
            string infPath, string installerPath, SetupState state, bool preselected, string hint = null,
            CloudMatch cloud = null, bool onboard = false, bool unidentified = false)
        {
            Kind = kind;
            PrinterName = printerName;
            Connection = connection;
            Address = address;
            PortName = portName;
            PortAddress = portAddress;
            Driver = driver;
            DriverSource = driverSource;
            Cloud = cloud;
            InfPath = infPath;
            InstallerPath = installerPath;
            State = state;
            Preselected = preselected;
            Hint = hint;
            Onboard = onboard;
            Unidentified = unidentified;
        }

        public SetupKind Kind { get; }
        public bool Unidentified { get; }
        public bool Onboard { get; }
        public string PrinterName { get; }
        public string Connection { get; }
        public string Address { get; }
        public string PortName { get; }
        public string PortAddress { get; }
        public DriverCandidate Driver { get; }
        public string DriverSource { get; }
        public CloudMatch Cloud { get; }
        public string InfPath { get; }
        public string InstallerPath { get; }
        public SetupState State { get; }
        public bool Preselected { get; }
        public string Hint { get; }
    }
}
