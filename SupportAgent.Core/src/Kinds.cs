/*
 * Declares the enumerations the core library shares. No member has an explicit value, so members
 * are numbered from zero in order, each type's default is its first member, and reordering changes
 * every number after the move.
 */
namespace SupportAgent.Core
{
    public enum AskKind
    {
        Permission,
        Question,
        Notice,
    }

    public enum BluetoothKind
    {
        Printer,
        Maybe,
        Other,
    }

    /// <summary>
    /// None is zero, so an unset FixKind means no fix.
    /// </summary>
    public enum FixKind
    {
        None,
        StartSpooler,
        RestartDevice,
        MovePort,
        MoveToAddress,
        SetOnline,
        ClearJobs,
        ReinstallDriver,
        PairBluetooth,
    }

    public enum InfKind
    {
        Printer,
        Ports,
    }

    public enum InstallerKind
    {
        Unknown,
        InnoSetup,
        Nsis,
        InstallShield,
    }

    public enum PaperLoadKind
    {
        None,
        ReceiptDropIn,
        LabelDirect,
        LabelRibbon,
    }

    public enum PaperState
    {
        Ok,
        NearEnd,
        Out,
        CoverOpen,
    }

    /// <summary>
    /// Ready comes first, so a default PrinterState reads as Ready rather than Unknown.
    /// </summary>
    public enum PrinterState
    {
        Ready,
        Off,
        Unknown,
        NeedsFix,
    }

    /// <summary>
    /// Unknown is last here, so a default PrinterUse is Dual, not Unknown.
    /// </summary>
    public enum PrinterUse
    {
        Dual,
        Label,
        Receipt,
        Office,
        Unknown,
    }

    public enum SetupKind
    {
        Printer,
        SerialDriver,
        VendorInstaller,
    }

    public enum SetupState
    {
        Ready,
        NeedsDriver,
        NeedsPort,
    }

    public enum TaskbarEdge
    {
        None,
        Bottom,
        Top,
        Left,
        Right,
    }

    /// <summary>
    /// None is zero, so a default UpdateAction asks for nothing.
    /// </summary>
    public enum UpdateAction
    {
        None,
        Available,
        Required,
    }
}
