# Stand-in for the Windows-only parts of Windows PowerShell that the agent's printer scripts call,
# on machines without Windows: the print spooler with its PrintManagement cmdlets (Get-Printer,
# Add-Printer, Get-PrintJob, Out-Printer, ...), the Spooler service cmdlets, CIM (Win32_Printer,
# Win32_OperatingSystem, Win32_ComputerSystem, Win32_LogicalDisk, Win32_PnPEntity), PnP devices,
# network adapters and addresses, the registry values the scripts read, the WScript.Shell
# shortcut object, sc.exe, pnputil, the machine's COM ports ([System.IO.Ports.SerialPort]), the
# spooler's paper calls that scripts P/Invoke (winspool.drv, gdi32.dll) and GDI+ printing
# (System.Drawing's PrintDocument), which draws nothing.
#
# Every answer is computed from, and every change written to, ONE JSON state file whose path is
# the setting SUPPORT_PRINT_STATE (a sample: ../sample-state.json; copy it, the file changes).
# The launcher ../powershell loads this module into each session through ../WindowsPrinting.pssc,
# so the scripts run unchanged.
#
# Only what the scripts of CommandHandlers.cs and PrinterDoctor.Script call is here, with the
# parameters they pass. A command, parameter, CIM class, COM object or Windows DLL that the
# stand-in does not have ends the script with exit code 1 (Stop-StandIn), so a script can never
# skip a line and report a false success.

Set-StrictMode -Off

$script:StatePath = $env:SUPPORT_PRINT_STATE
if ($script:StatePath -and -not $env:SystemRoot) {
    # Windows always has SystemRoot (CLEAR_PRINT_QUEUE joins the spool folder onto it); the
    # stand-in's Windows folder lies beside the state file.
    $env:SystemRoot = Join-Path ([IO.Path]::GetDirectoryName($script:StatePath)) 'Windows'
}

# Windows PowerShell 5.1 writes its errors in NormalView and without colour, as the agent reads
# them (CommandHandlers.WindowsReason); PowerShell 7 would write its shorter, coloured ConciseView.
$global:ErrorView = 'NormalView'
$PSStyle.Formatting.Error = ''
$PSStyle.Formatting.ErrorAccent = ''

# A command the stand-in lacks must fail the whole script, whatever -ErrorAction, try/catch or
# $ErrorActionPreference the script uses: on its own PowerShell only skips the statement.
$ExecutionContext.InvokeCommand.CommandNotFoundAction = {
    param([string]$Name, [Management.Automation.CommandLookupEventArgs]$LookupArgs)
    $LookupArgs.CommandScriptBlock = {
        [Console]::Error.WriteLine("$Name : The term '$Name' is not recognized as the name of a cmdlet, function, script file, or operable program (the stand-in for Windows has no such command).")
        exit 1
    }.GetNewClosure()
    $LookupArgs.StopSearch = $true
}

[Flags()] enum PrinterStatus {
    Normal = 0; Paused = 1; Error = 2; PendingDeletion = 4; PaperJam = 8; PaperOut = 16; ManualFeed = 32
    PaperProblem = 64; Offline = 128; IOActive = 256; Busy = 512; Printing = 1024; OutputBinFull = 2048
    NotAvailable = 4096; Waiting = 8192; Processing = 16384; Initializing = 32768; WarmingUp = 65536
    TonerLow = 131072; NoToner = 262144; PagePunt = 524288; UserIntervention = 1048576
    OutOfMemory = 2097152; DoorOpen = 4194304; ServerUnknown = 8388608; PowerSave = 16777216
}

[Flags()] enum JobStatus {
    Normal = 0; Paused = 1; Error = 2; Deleting = 4; Spooling = 8; Printing = 16; Offline = 32
    PaperOut = 64; Printed = 128; Deleted = 256; Blocked = 512; UserIntervention = 1024
    Restarted = 2048; Complete = 4096; Retained = 8192; RenderingLocally = 16384
}

enum ServiceControllerStatus { Stopped = 1; StartPending = 2; StopPending = 3; Running = 4; ContinuePending = 5; PausePending = 6; Paused = 7 }

enum ServiceStartMode { Boot = 0; System = 1; Automatic = 2; Manual = 3; Disabled = 4 }

# Printer conditions that keep the spooler from sending jobs to the device.
$script:Halting = [PrinterStatus]'Paused, Error, PendingDeletion, PaperJam, PaperOut, PaperProblem, Offline, OutputBinFull, NotAvailable, NoToner, UserIntervention, OutOfMemory, DoorOpen, ServerUnknown'

# PowerShell's type accelerators: a type name the scripts use, bound to one of the stand-in's classes.
$script:TypeAccelerators = [psobject].Assembly.GetType('System.Management.Automation.TypeAccelerators')

# ------------------------------------------------------------------------------------- helpers

function Stop-StandIn([string]$Message) {
    # exit, not throw: nothing in the script may catch or silence this.
    [Console]::Error.WriteLine($Message)
    exit 1
}

function Assert-Supported([string]$Command, $Unsupported) {
    if ($Unsupported) {
        Stop-StandIn "$Command : the stand-in for Windows does not support the arguments '$($Unsupported -join ' ')'."
    }
}

function Read-State {
    if (-not $script:StatePath) { Stop-StandIn 'SUPPORT_PRINT_STATE is not set: the stand-in for Windows needs the path of its JSON state file.' }
    if (-not [IO.File]::Exists($script:StatePath)) { Stop-StandIn "The stand-in's state file '$($script:StatePath)' (SUPPORT_PRINT_STATE) does not exist." }
    [IO.File]::ReadAllText($script:StatePath) | ConvertFrom-Json -AsHashtable
}

function Save-State($State) {
    # The spooler runs after every change: jobs waiting for a printer that can now print go out.
    if ($State.spooler.status -eq 'Running') {
        foreach ($p in $State.printers) {
            if (-not (Test-Ready $State $p)) { continue }
            $mine = @($State.jobs | Where-Object { $_.printerName -eq $p.name })
            # A job the device refused holds the queue behind it, as on Windows.
            if (-not $mine -or @($mine | Where-Object { [JobStatus]$_.status -ne 'Normal' })) { continue }
            foreach ($j in $mine) { Add-Printed $State $p $j }
            $State.jobs = @($State.jobs | Where-Object { $_.printerName -ne $p.name })
        }
    }
    # Written beside and renamed over, so a parallel reader sees the old or the new file.
    $tmp = "$($script:StatePath).$PID.tmp"
    [IO.File]::WriteAllText($tmp, ($State | ConvertTo-Json -Depth 10), [Text.UTF8Encoding]::new($false))
    [IO.File]::Move($tmp, $script:StatePath, $true)
}

function Write-StandInError($Cmdlet, [string]$Message, [string]$Category, $Target) {
    # Non-terminating, like the CIM-based cmdlets: -ErrorAction decides what it does.
    $record = [Management.Automation.ErrorRecord]::new([InvalidOperationException]::new($Message),
        $Cmdlet.MyInvocation.MyCommand.Name, [Management.Automation.ErrorCategory]$Category, $Target)
    $Cmdlet.WriteError($record)
}

function Write-NotFound($Cmdlet, [string]$Class, [string]$Property, $Value) {
    Write-StandInError $Cmdlet "No $Class objects found with property '$Property' equal to '$Value'.  Verify the value of the property and retry." 'ObjectNotFound' $Value
}

function Test-Spooler($State, $Cmdlet) {
    if ($State.spooler.status -eq 'Running') { return $true }
    Write-StandInError $Cmdlet 'The spooler service is not reachable.  Ensure the spooler service is running.' 'ResourceUnavailable' 'Spooler'
    return $false
}

function Test-Name([string]$Actual, [string]$Wanted) {
    if ([WildcardPattern]::ContainsWildcardCharacters($Wanted)) { return $Actual -like $Wanted }
    return $Actual -eq $Wanted
}

function Find-Item($List, [string]$Name, [string]$Key = 'name') {
    foreach ($item in $List) { if ($item[$Key] -eq $Name) { return $item } }
}

function Test-Ready($State, $Printer) {
    (-not $Printer.workOffline) -and (([PrinterStatus]$Printer.status) -band $script:Halting) -eq 0 -and
        (Find-Item $State.ports $Printer.portName)
}

function Add-Printed($State, $Printer, $Job) {
    $State.printed = @($State.printed) + [ordered]@{
        id = $Job.id; printer = $Printer.name; port = $Printer.portName; document = $Job.documentName
        text = $Job.text; printedAt = [DateTime]::UtcNow.ToString('o')
    }
}

function Get-UsbPort([string]$InstanceId) {
    if ($InstanceId -match '(?:^|[&\\])(USB\d{1,3})$') { return $Matches[1].ToUpperInvariant() }
}

# ------------------------------------------------------------------------ printers (spooler)

function ConvertTo-Printer($State, $p) {
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_Printer'
        Name = $p.name; ComputerName = $null; Type = 'Local'; ShareName = $p.shareName; PortName = $p.portName
        DriverName = $p.driverName; Location = $p.location; Comment = $p.comment; Shared = [bool]$p.shared
        Published = $false; DeviceType = 'Print'; PrinterStatus = [PrinterStatus]$p.status
        JobCount = @($State.jobs | Where-Object { $_.printerName -eq $p.name }).Count
    }
}

function Get-Printer {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-Printer' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    if (-not $Name) { foreach ($p in $state.printers) { ConvertTo-Printer $state $p }; return }
    foreach ($n in $Name) {
        $hits = @($state.printers | Where-Object { Test-Name $_.name $n })
        if (-not $hits) { Write-NotFound $PSCmdlet 'MSFT_Printer' 'Name' $n }
        foreach ($p in $hits) { ConvertTo-Printer $state $p }
    }
}

function Add-Printer {
    [CmdletBinding(DefaultParameterSetName = 'Port')]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [Parameter(Mandatory, Position = 1, ParameterSetName = 'Port')][string]$DriverName,
        [Parameter(Mandatory, ParameterSetName = 'Port')][string]$PortName,
        [Parameter(Mandatory, ParameterSetName = 'Ipp')][string]$IppURL,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Add-Printer' $Unsupported
    # Windows would ask the printer itself over IPP; the stand-in has no printer to ask.
    if ($IppURL) { Stop-StandIn "Add-Printer : the stand-in for Windows cannot reach the IPP printer '$IppURL'." }
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    if (Find-Item $state.printers $Name) { Write-StandInError $PSCmdlet 'The specified printer already exists.' 'ResourceExists' $Name; return }
    $driver = Find-Item @($state.drivers | Where-Object { $_.installed }) $DriverName
    if (-not $driver) { Write-StandInError $PSCmdlet 'The specified driver does not exist. Use add-printerdriver to add a new driver, or specify an existing driver.' 'ObjectNotFound' $DriverName; return }
    $port = Find-Item $state.ports $PortName
    if (-not $port) { Write-StandInError $PSCmdlet 'The specified port does not exist. Use add-printerport to add a new port, or specify an existing port.' 'ObjectNotFound' $PortName; return }
    $state.printers = @($state.printers) + [ordered]@{
        name = $Name; driverName = $driver.name; portName = $port.name; shared = $false; shareName = $null; status = 'Normal'; workOffline = $false
    }
    Save-State $state
}

function Set-Printer {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [string]$PortName, [string]$DriverName,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Set-Printer' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $p = Find-Item $state.printers $Name
    if (-not $p) { Write-NotFound $PSCmdlet 'MSFT_Printer' 'Name' $Name; return }
    if ($PortName) {
        $port = Find-Item $state.ports $PortName
        if (-not $port) { Write-StandInError $PSCmdlet 'The specified port does not exist. Use add-printerport to add a new port, or specify an existing port.' 'ObjectNotFound' $PortName; return }
        $p.portName = $port.name
    }
    if ($DriverName) {
        $driver = Find-Item @($state.drivers | Where-Object { $_.installed }) $DriverName
        if (-not $driver) { Write-StandInError $PSCmdlet 'The specified driver does not exist. Use add-printerdriver to add a new driver, or specify an existing driver.' 'ObjectNotFound' $DriverName; return }
        $p.driverName = $driver.name
    }
    Save-State $state
}

function Rename-Printer {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [Parameter(Mandatory, Position = 1)][string]$NewName,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Rename-Printer' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $p = Find-Item $state.printers $Name
    if (-not $p) { Write-NotFound $PSCmdlet 'MSFT_Printer' 'Name' $Name; return }
    $other = Find-Item $state.printers $NewName
    if ($other -and -not [object]::ReferenceEquals($other, $p)) { Write-StandInError $PSCmdlet 'The specified printer already exists.' 'ResourceExists' $NewName; return }
    foreach ($j in $state.jobs) { if ($j.printerName -eq $p.name) { $j.printerName = $NewName } }
    if ($state.defaultPrinter -eq $p.name) { $state.defaultPrinter = $NewName }
    $p.name = $NewName
    Save-State $state
}

function Remove-Printer {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Remove-Printer' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $p = Find-Item $state.printers $Name
    if (-not $p) { Write-NotFound $PSCmdlet 'MSFT_Printer' 'Name' $Name; return }
    # The queue goes with its jobs; a removed default leaves no default.
    $state.printers = @($state.printers | Where-Object { -not [object]::ReferenceEquals($_, $p) })
    $state.jobs = @($state.jobs | Where-Object { $_.printerName -ne $p.name })
    if ($state.defaultPrinter -eq $p.name) { $state.defaultPrinter = $null }
    Save-State $state
}

function Get-PrinterDriver {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-PrinterDriver' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $installed = @($state.drivers | Where-Object { $_.installed })
    $wanted = if ($Name) { $Name } else { @('*') }
    foreach ($n in $wanted) {
        $hits = @($installed | Where-Object { Test-Name $_.name $n })
        if (-not $hits -and $Name) { Write-NotFound $PSCmdlet 'MSFT_PrinterDriver' 'Name' $n }
        foreach ($d in $hits) {
            [pscustomobject]@{
                PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_PrinterDriver'
                Name = $d.name; Manufacturer = $d.manufacturer; PrinterEnvironment = 'Windows x64'; MajorVersion = 3; InfPath = $d.inf
            }
        }
    }
}

function Add-PrinterDriver {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Add-PrinterDriver' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    # Only a driver whose package is in the driver store (inbox, or added by pnputil) can be added.
    $d = Find-Item $state.drivers $Name
    if (-not $d) { Write-StandInError $PSCmdlet 'The specified driver does not exist in the driver store.' 'ObjectNotFound' $Name; return }
    if ($d.installed) { return }
    $d.installed = $true
    Save-State $state
}

function Get-PrinterPort {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-PrinterPort' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $wanted = if ($Name) { $Name } else { @('*') }
    foreach ($n in $wanted) {
        $hits = @($state.ports | Where-Object { Test-Name $_.name $n })
        if (-not $hits -and $Name) { Write-NotFound $PSCmdlet 'MSFT_PrinterPort' 'Name' $n }
        foreach ($port in $hits) {
            [pscustomobject]@{
                PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_PrinterPort'
                Name = $port.name; Description = $port.description; PrinterHostAddress = $port.hostAddress; PortNumber = $port.portNumber
            }
        }
    }
}

function Add-PrinterPort {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [string]$PrinterHostAddress,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Add-PrinterPort' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    if (Find-Item $state.ports $Name) { Write-StandInError $PSCmdlet 'The specified port already exists.' 'ResourceExists' $Name; return }
    $port = if ($PrinterHostAddress) {
        [ordered]@{ name = $Name; description = 'Standard TCP/IP Port'; hostAddress = $PrinterHostAddress; portNumber = 9100 }
    } else {
        [ordered]@{ name = $Name; description = 'Local Port' }
    }
    $state.ports = @($state.ports) + $port
    Save-State $state
}

function Get-PrintJob {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$PrinterName, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-PrintJob' $Unsupported
    $state = Read-State
    if (-not (Test-Spooler $state $PSCmdlet)) { return }
    $p = Find-Item $state.printers $PrinterName
    if (-not $p) { Write-StandInError $PSCmdlet 'The printer name is invalid.' 'ObjectNotFound' $PrinterName; return }
    $position = 0
    foreach ($j in $state.jobs) {
        if ($j.printerName -ne $p.name) { continue }
        $position++
        [pscustomobject]@{
            PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_PrintJob'
            Id = [int]$j.id; PrinterName = $p.name; DocumentName = $j.documentName; UserName = $j.userName
            JobStatus = [JobStatus]$j.status; SubmittedTime = [datetime]$j.submittedTime; Position = $position; TotalPages = $j.totalPages
        }
    }
}

function Remove-PrintJob {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$InputObject, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    process {
        Assert-Supported 'Remove-PrintJob' $Unsupported
        $state = Read-State
        if (-not (Test-Spooler $state $PSCmdlet)) { return }
        $job = $state.jobs | Where-Object { $_.printerName -eq $InputObject.PrinterName -and $_.id -eq $InputObject.Id } | Select-Object -First 1
        if (-not $job) { Write-NotFound $PSCmdlet 'MSFT_PrintJob' 'Id' $InputObject.Id; return }
        if ($job.hung) {
            # A job stuck in the port monitor only gets "Deleting"; it goes when the spooler restarts.
            $job.status = [string][JobStatus]([JobStatus]$job.status -bor [JobStatus]::Deleting)
        } else {
            $state.jobs = @($state.jobs | Where-Object { -not [object]::ReferenceEquals($_, $job) })
        }
        Save-State $state
    }
}

function Out-Printer {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Name,
        [Parameter(ValueFromPipeline)]$InputObject,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    begin { $items = [Collections.Generic.List[object]]::new() }
    process { $items.Add($InputObject) }
    end {
        Assert-Supported 'Out-Printer' $Unsupported
        $state = Read-State
        if (-not (Test-Spooler $state $PSCmdlet)) { return }
        $target = if ($Name) { $Name } else { $state.defaultPrinter }
        $p = Find-Item $state.printers $target
        if (-not $p) { Write-StandInError $PSCmdlet "Settings to access printer '$target' are not valid." 'InvalidArgument' $target; return }
        Add-Job $state $p 'Windows PowerShell' 1 ($items | Out-String).TrimEnd()
    }
}

function Add-Job($State, $Printer, [string]$Document, [int]$Pages, [string]$Text) {
    $State.lastJobId = [int]$State.lastJobId + 1
    # The device's own fault marks the new job; otherwise it waits its turn (Save-State prints
    # it at once when the printer is ready and nothing is stuck ahead of it).
    $fault = ([PrinterStatus]$Printer.status) -band $script:Halting -band -bnot [PrinterStatus]::Paused
    $status = if (-not (Find-Item $State.ports $Printer.portName)) { 'Error' }
        elseif ($fault -band [PrinterStatus]::Offline) { 'Offline' }
        elseif ($fault -band [PrinterStatus]::PaperOut) { 'PaperOut' }
        elseif ($fault) { 'Error' }
        else { 'Normal' }
    $State.jobs = @($State.jobs) + [ordered]@{
        id = $State.lastJobId; printerName = $Printer.name; documentName = $Document; userName = $State.computer.userName
        status = $status; submittedTime = [DateTime]::UtcNow.ToString('o'); totalPages = $Pages; text = $Text
    }
    Save-State $State
}

# -------------------------------------------------------------------------- Spooler service

function Get-SpoolerState($State, [string]$Name, $Cmdlet) {
    if ($Name -eq 'Spooler') { return $State.spooler }
    Write-StandInError $Cmdlet "Cannot find any service with service name '$Name'." 'ObjectNotFound' $Name
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-Service' $Unsupported
    $state = Read-State
    foreach ($n in $(if ($Name) { $Name } else { 'Spooler' })) {
        $s = Get-SpoolerState $state $n $PSCmdlet
        if (-not $s) { continue }
        [pscustomobject]@{
            Name = 'Spooler'; ServiceName = 'Spooler'; DisplayName = 'Print Spooler'
            Status = [ServiceControllerStatus]$s.status; StartType = [ServiceStartMode]$s.startType
        }
    }
}

function Start-Spooler($State, $Cmdlet) {
    if ($State.spooler.startType -eq 'Disabled') {
        Write-StandInError $Cmdlet "Service 'Print Spooler (Spooler)' cannot be started due to the following error: Cannot start service 'Spooler' on computer '.'." 'OpenError' 'Spooler'
        return
    }
    $State.spooler.status = 'Running'
    # Deletions that waited for the port monitor finish when the spooler starts again.
    $State.jobs = @($State.jobs | Where-Object { -not (([JobStatus]$_.status) -band [JobStatus]::Deleting) })
}

function Start-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Start-Service' $Unsupported
    $state = Read-State
    foreach ($n in $Name) { if (Get-SpoolerState $state $n $PSCmdlet) { Start-Spooler $state $PSCmdlet } }
    Save-State $state
}

function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name, [switch]$Force, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Stop-Service' $Unsupported
    $state = Read-State
    foreach ($n in $Name) { if (Get-SpoolerState $state $n $PSCmdlet) { $state.spooler.status = 'Stopped' } }
    Save-State $state
}

function Restart-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name, [switch]$Force, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Restart-Service' $Unsupported
    $state = Read-State
    foreach ($n in $Name) {
        if (Get-SpoolerState $state $n $PSCmdlet) { $state.spooler.status = 'Stopped'; Start-Spooler $state $PSCmdlet }
    }
    Save-State $state
}

function Set-Service {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [ValidateSet('Automatic', 'Manual', 'Disabled', 'AutomaticDelayedStart')][string]$StartupType,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Set-Service' $Unsupported
    $state = Read-State
    if (-not (Get-SpoolerState $state $Name $PSCmdlet)) { return }
    if ($StartupType) { $state.spooler.startType = if ($StartupType -eq 'AutomaticDelayedStart') { 'Automatic' } else { $StartupType } }
    Save-State $state
}

function sc.exe {
    if ($args.Count -ne 2 -or $args[0] -ne 'query') { Stop-StandIn "sc.exe : the stand-in for Windows only answers 'sc.exe query <service>', not 'sc.exe $($args -join ' ')'." }
    $state = Read-State
    if ($args[1] -ne 'spooler') {
        '[SC] EnumQueryServicesStatus:OpenService FAILED 1060:'; ''; 'The specified service does not exist as an installed service.'; ''
        $global:LASTEXITCODE = 1060
        return
    }
    $running = $state.spooler.status -eq 'Running'
    ''
    'SERVICE_NAME: spooler'
    '        TYPE               : 110  WIN32_OWN_PROCESS  (interactive)'
    if ($running) {
        '        STATE              : 4  RUNNING'
        '                                (STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN)'
    } else {
        '        STATE              : 1  STOPPED'
        '                                (NOT_STOPPABLE, NOT_PAUSABLE, IGNORES_SHUTDOWN)'
    }
    '        WIN32_EXIT_CODE    : 0  (0x0)'
    '        SERVICE_EXIT_CODE  : 0  (0x0)'
    '        CHECKPOINT         : 0x0'
    '        WAIT_HINT          : 0x0'
    ''
    $global:LASTEXITCODE = 0
}

# --------------------------------------------------------------------------------------- CIM

function New-CimObject([string]$Class, [Collections.IDictionary]$Properties) {
    $o = [pscustomobject]$Properties
    $o.PSObject.TypeNames.Insert(0, "Microsoft.Management.Infrastructure.CimInstance#root/cimv2/$Class")
    $o
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-CimInstance' $Unsupported
    $state = Read-State
    $pc = $state.computer
    switch ($ClassName) {
        'Win32_OperatingSystem' {
            New-CimObject $_ ([ordered]@{ Caption = $pc.osCaption; Version = $pc.osVersion; BuildNumber = $pc.osBuild; OSArchitecture = $pc.osArchitecture; CSName = $pc.name })
        }
        'Win32_ComputerSystem' {
            New-CimObject $_ ([ordered]@{ Name = $pc.name; Manufacturer = $pc.manufacturer; Model = $pc.model; TotalPhysicalMemory = [uint64]$pc.totalPhysicalMemory; UserName = $pc.userName })
        }
        'Win32_LogicalDisk' {
            foreach ($d in $pc.disks) { New-CimObject $_ ([ordered]@{ DeviceID = $d.deviceId; DriveType = 3; Size = [uint64]$d.size; FreeSpace = [uint64]$d.freeSpace }) }
        }
        'Win32_Printer' {
            if (-not (Test-Spooler $state $PSCmdlet)) { return }
            foreach ($p in $state.printers) {
                New-CimObject $_ ([ordered]@{
                    Name = $p.name; DriverName = $p.driverName; PortName = $p.portName; ShareName = $p.shareName
                    Shared = [bool]$p.shared; Network = [bool]$p.network; Local = -not $p.network
                    Default = $state.defaultPrinter -eq $p.name; WorkOffline = [bool]$p.workOffline
                })
            }
        }
        'Win32_PnPEntity' {
            foreach ($d in $state.pnpDevices) {
                if (-not $d.present) { continue }
                New-CimObject $_ ([ordered]@{ Name = $d.friendlyName; DeviceID = $d.instanceId; PNPClass = $d.class; Status = $(if ($d.problem) { 'Error' } else { 'OK' }); ConfigManagerErrorCode = [int]$d.problem })
            }
        }
        default { Stop-StandIn "Get-CimInstance : the stand-in for Windows has no CIM class '$ClassName'." }
    }
}

function Get-CimPrinter($State, $InputObject, [string]$Command) {
    if (-not ($InputObject.PSObject.TypeNames -like '*#root/cimv2/Win32_Printer')) {
        Stop-StandIn "$Command : the stand-in for Windows only handles Win32_Printer instances."
    }
    Find-Item $State.printers $InputObject.Name
}

function Invoke-CimMethod {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$InputObject, [Parameter(Mandatory, Position = 0)][string]$MethodName, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Invoke-CimMethod' $Unsupported
    $state = Read-State
    $p = Get-CimPrinter $state $InputObject 'Invoke-CimMethod'
    # 1801 is ERROR_INVALID_PRINTER_NAME, what Win32_Printer answers for a queue that is gone.
    $code = 0
    switch ($MethodName) {
        'SetDefaultPrinter' { if ($p) { $state.defaultPrinter = $p.name } else { $code = 1801 } }
        'Resume' { if ($p) { $p.status = [string][PrinterStatus](([PrinterStatus]$p.status) -band -bnot [PrinterStatus]::Paused) } else { $code = 1801 } }
        'Pause' { if ($p) { $p.status = [string][PrinterStatus](([PrinterStatus]$p.status) -bor [PrinterStatus]::Paused) } else { $code = 1801 } }
        default { Stop-StandIn "Invoke-CimMethod : the stand-in for Windows has no method '$MethodName' on Win32_Printer." }
    }
    Save-State $state
    [pscustomobject]@{ ReturnValue = [uint32]$code }
}

function Set-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$InputObject, [Parameter(Mandatory)][Collections.IDictionary]$Property, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Set-CimInstance' $Unsupported
    $state = Read-State
    $p = Get-CimPrinter $state $InputObject 'Set-CimInstance'
    if (-not $p) { Write-StandInError $PSCmdlet 'Not found' 'ObjectNotFound' $InputObject.Name; return }
    foreach ($key in $Property.Keys) {
        if ($key -ne 'WorkOffline') { Stop-StandIn "Set-CimInstance : the stand-in for Windows only sets WorkOffline on Win32_Printer, not '$key'." }
        $p.workOffline = [bool]$Property[$key]
    }
    Save-State $state
}

# --------------------------------------------------------------------------------- PnP devices

function ConvertTo-PnpDevice($d) {
    $status = if (-not $d.present) { 'Unknown' } elseif ($d.problem) { 'Error' } else { 'OK' }
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/cimv2/Win32_PnPEntity'
        Class = $d.class; FriendlyName = $d.friendlyName; InstanceId = $d.instanceId; Status = $status
        Present = [bool]$d.present; ConfigManagerErrorCode = [int]$d.problem
        HardwareID = [string[]]@($d.hardwareIds); CompatibleID = [string[]]@($d.compatibleIds)
    }
}

function Find-PnpDevice($State, [string]$InstanceId, $Cmdlet) {
    $d = Find-Item $State.pnpDevices $InstanceId 'instanceId'
    if (-not $d) { Write-NotFound $Cmdlet 'Win32_PnPEntity' 'DeviceID' $InstanceId }
    $d
}

function Get-PnpDevice {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string[]]$InstanceId,
        [string[]]$Class, [string[]]$Status, [switch]$PresentOnly,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-PnpDevice' $Unsupported
    $state = Read-State
    if ($InstanceId) {
        foreach ($id in $InstanceId) { $d = Find-PnpDevice $state $id $PSCmdlet; if ($d) { ConvertTo-PnpDevice $d } }
        return
    }
    foreach ($d in $state.pnpDevices) {
        $row = ConvertTo-PnpDevice $d
        if ($PresentOnly -and -not $row.Present) { continue }
        if ($Class -and $Class -notcontains $row.Class) { continue }
        if ($Status -and $Status -notcontains $row.Status) { continue }
        $row
    }
}

function Get-PnpDeviceProperty {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$InstanceId,
        [Parameter(Mandatory, Position = 0)][string]$KeyName,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-PnpDeviceProperty' $Unsupported
    $state = Read-State
    $d = Find-PnpDevice $state $InstanceId $PSCmdlet
    if (-not $d) { return }
    # A key the device does not carry comes back empty, as on Windows.
    $data = if ($d.properties) { $d.properties[$KeyName] }
    if ($null -ne $data -and $KeyName -like '*Date') { $data = [datetime]$data }
    [pscustomobject]@{ InstanceId = $d.instanceId; KeyName = $KeyName; Type = $(if ($null -eq $data) { 'Empty' } else { 'String' }); Data = $data }
}

function Set-PnpDeviceEnabled([string]$InstanceId, [bool]$Enabled, $Cmdlet) {
    $state = Read-State
    $d = Find-PnpDevice $state $InstanceId $Cmdlet
    if (-not $d) { return }
    # 22 is CM_PROB_DISABLED; enabling starts the device afresh.
    $d.problem = if ($Enabled) { 0 } else { 22 }
    Save-State $state
}

function Disable-PnpDevice {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$InstanceId, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Disable-PnpDevice' $Unsupported
    Set-PnpDeviceEnabled $InstanceId $false $PSCmdlet
}

function Enable-PnpDevice {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$InstanceId, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Enable-PnpDevice' $Unsupported
    Set-PnpDeviceEnabled $InstanceId $true $PSCmdlet
}

function Read-Inf([string]$Path) {
    # Enough of the INF grammar for pnputil: [Version] Class, [Strings], [Manufacturer] and the
    # model lines  "Model name" = install-section, hardware-id[, hardware-id...].
    $sections = @{}
    $current = $null
    foreach ($raw in [IO.File]::ReadAllLines($Path)) {
        $line = ($raw -replace '^([^";]*(?:"[^"]*"[^";]*)*);.*$', '$1').Trim()
        if (-not $line) { continue }
        if ($line -match '^\[(.+)\]$') { $current = $Matches[1].Trim(); $sections[$current] = [Collections.Generic.List[string]]::new(); continue }
        if ($current) { $sections[$current].Add($line) }
    }
    if (-not $sections.ContainsKey('Version')) { return $null }
    $strings = @{}
    foreach ($l in $sections['Strings']) { if ($l -match '^([^=]+?)\s*=\s*(.*)$') { $strings[$Matches[1]] = $Matches[2].Trim().Trim('"') } }
    $text = { param([string]$t) ([regex]::Replace($t, '%([^%]+)%', { param($m) if ($strings.ContainsKey($m.Groups[1].Value)) { $strings[$m.Groups[1].Value] } else { $m.Value } })).Trim().Trim('"') }
    $version = @{}
    foreach ($l in $sections['Version']) { if ($l -match '^([^=]+?)\s*=\s*(.*)$') { $version[$Matches[1]] = & $text $Matches[2] } }
    $models = [Collections.Generic.List[object]]::new()
    foreach ($l in $sections['Manufacturer']) {
        if ($l -notmatch '^([^=]+?)\s*=\s*(.*)$') { continue }
        $maker = & $text $Matches[1]
        $parts = @($Matches[2].Split(',') | ForEach-Object { $_.Trim() })
        $names = @($parts[0]) + @($parts | Select-Object -Skip 1 | ForEach-Object { "$($parts[0]).$_" })
        foreach ($section in $names) {
            foreach ($m in $sections[$section]) {
                if ($m -notmatch '^(.+?)\s*=\s*(.*)$') { continue }
                $ids = @($Matches[2].Split(',') | Select-Object -Skip 1 | ForEach-Object { $_.Trim() } | Where-Object { $_ })
                $models.Add([pscustomobject]@{ Name = (& $text $Matches[1]); Manufacturer = $maker; HardwareIds = $ids })
            }
        }
    }
    [pscustomobject]@{ Class = $version['Class']; Provider = $version['Provider']; Models = $models }
}

function Install-DriverPackage($State, [string]$InfPath, [bool]$OnDevices) {
    $inf = Read-Inf $InfPath
    if (-not $inf -or -not $inf.Models.Count) { return $null }
    $original = [IO.Path]::GetFileName($InfPath)
    $package = Find-Item $State.driverPackages $original 'originalName'
    $already = [bool]$package
    if (-not $package) {
        $used = @($State.driverPackages | ForEach-Object { if ($_.publishedName -match '^oem(\d+)\.inf$') { [int]$Matches[1] } }) + 0
        $package = [ordered]@{ publishedName = "oem$(([int]($used | Measure-Object -Maximum).Maximum) + 1).inf"; originalName = $original; provider = $inf.Provider; class = $inf.Class }
        $State.driverPackages = @($State.driverPackages) + $package
    }
    foreach ($m in $inf.Models) {
        if ($inf.Class -eq 'Printer' -and -not (Find-Item $State.drivers $m.Name)) {
            $State.drivers = @($State.drivers) + [ordered]@{ name = $m.Name; manufacturer = $m.Manufacturer; inf = $package.publishedName; installed = $false }
        }
    }
    $installedOn = 0
    if ($OnDevices) {
        # /install: every present device the package claims gets its driver; a USB printer also
        # gets its print queue on its USBnnn port, as Plug and Play does on Windows.
        foreach ($d in $State.pnpDevices) {
            if (-not $d.present) { continue }
            $ids = @($d.hardwareIds) + @($d.compatibleIds)
            $m = $inf.Models | Where-Object { $model = $_; $ids | Where-Object { $model.HardwareIds -contains $_ } } | Select-Object -First 1
            if (-not $m) { continue }
            $d.problem = 0
            $installedOn++
            if ($inf.Class -ne 'Printer') { continue }
            (Find-Item $State.drivers $m.Name).installed = $true
            $port = Get-UsbPort $d.instanceId
            if (-not $port -or @($State.printers | Where-Object { $_.portName -eq $port -and $_.driverName -eq $m.Name })) { continue }
            if (-not (Find-Item $State.ports $port)) { $State.ports = @($State.ports) + [ordered]@{ name = $port; description = 'Virtual printer port for USB' } }
            $name = $m.Name
            for ($i = 1; Find-Item $State.printers $name; $i++) { $name = "$($m.Name) (Copy $i)" }
            $State.printers = @($State.printers) + [ordered]@{ name = $name; driverName = $m.Name; portName = $port; shared = $false; shareName = $null; status = 'Normal'; workOffline = $false }
        }
    }
    [pscustomobject]@{ PublishedName = $package.publishedName; Already = $already; InstalledOn = $installedOn }
}

function pnputil.exe {
    $state = Read-State
    'Microsoft PnP Utility'
    ''
    switch ($args[0]) {
        '/scan-devices' {
            'Scanning for device hardware changes...'
            'Scan complete.'
            $global:LASTEXITCODE = 0
        }
        '/add-driver' {
            $path = [string]$args[1]
            $rest = @($args | Select-Object -Skip 2)
            if (-not $path -or @($rest | Where-Object { $_ -ne '/install' })) { Stop-StandIn "pnputil : the stand-in for Windows only runs 'pnputil /add-driver <file.inf> [/install]'." }
            "Adding driver package:  $([IO.Path]::GetFileName($path))"
            if (-not [IO.File]::Exists($path)) {
                'Failed to add driver package: The system cannot find the file specified.'
                ''; 'Total driver packages:  1'; 'Added driver packages:  0'
                $global:LASTEXITCODE = 2
                return
            }
            $added = Install-DriverPackage $state $path ($rest -contains '/install')
            if (-not $added) {
                'Failed to add driver package: The data is invalid.'
                ''; 'Total driver packages:  1'; 'Added driver packages:  0'
                $global:LASTEXITCODE = 13
                return
            }
            Save-State $state
            if ($added.Already) { 'Driver package added successfully. (Already exists in the system)' } else { 'Driver package added successfully.' }
            "Published Name:         $($added.PublishedName)"
            if ($added.InstalledOn) { 'Driver package installed on matching devices.' }
            ''; 'Total driver packages:  1'; 'Added driver packages:  1'
            $global:LASTEXITCODE = 0
        }
        '/restart-device' {
            $id = [string]$args[1]
            "Restarting device:       $id"
            $d = Find-Item $state.pnpDevices $id 'instanceId'
            if (-not $d -or -not $d.present) {
                'Failed to restart device: The device instance does not exist in the hardware tree.'
                $global:LASTEXITCODE = 1
                return
            }
            # A restart clears a device's runtime fault; a missing driver (28) stays missing.
            if ($d.problem -ne 28) { $d.problem = 0 }
            Save-State $state
            'Device restarted successfully.'
            $global:LASTEXITCODE = 0
        }
        default { Stop-StandIn "pnputil : the stand-in for Windows does not run 'pnputil $($args -join ' ')'." }
    }
}

Set-Alias -Name pnputil -Value pnputil.exe

# ------------------------------------------------------------------------------------ network

function ConvertTo-NetAdapter($a) {
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_NetAdapter'
        Name = $a.name; InterfaceDescription = $a.description; ifIndex = [int]$a.ifIndex; InterfaceIndex = [int]$a.ifIndex
        Status = $a.status; MacAddress = $a.macAddress; LinkSpeed = $a.linkSpeed; MediaType = $a.mediaType
        HardwareInterface = [bool]$a.hardwareInterface
    }
}

function ConvertTo-NetIPAddress($State, $ip) {
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/StandardCimv2/MSFT_NetIPAddress'
        IPAddress = $ip.ipAddress; InterfaceIndex = [int]$ip.interfaceIndex
        InterfaceAlias = (Find-Item $State.netAdapters $ip.interfaceIndex 'ifIndex').name
        AddressFamily = 'IPv4'; PrefixLength = [byte]$ip.prefixLength; SkipAsSource = [bool]$ip.skipAsSource
        PolicyStore = $ip.policyStore
    }
}

function Get-NetAdapter {
    [CmdletBinding()]
    param([Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-NetAdapter' $Unsupported
    foreach ($a in (Read-State).netAdapters) { ConvertTo-NetAdapter $a }
}

function Get-NetIPConfiguration {
    [CmdletBinding()]
    param([Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-NetIPConfiguration' $Unsupported
    $state = Read-State
    foreach ($a in $state.netAdapters) {
        [pscustomobject]@{
            InterfaceAlias = $a.name; InterfaceIndex = [int]$a.ifIndex; InterfaceDescription = $a.description
            NetAdapter = ConvertTo-NetAdapter $a
            IPv4Address = @($state.ipAddresses | Where-Object { $_.interfaceIndex -eq $a.ifIndex } | ForEach-Object { ConvertTo-NetIPAddress $state $_ })
        }
    }
}

function Get-NetIPInterface {
    [CmdletBinding()]
    param([int]$InterfaceIndex, [ValidateSet('IPv4')][string]$AddressFamily, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-NetIPInterface' $Unsupported
    $state = Read-State
    $hits = @($state.netAdapters | Where-Object { -not $InterfaceIndex -or $_.ifIndex -eq $InterfaceIndex })
    if (-not $hits) { Write-NotFound $PSCmdlet 'MSFT_NetIPInterface' 'InterfaceIndex' $InterfaceIndex }
    foreach ($a in $hits) {
        [pscustomobject]@{
            InterfaceIndex = [int]$a.ifIndex; InterfaceAlias = $a.name; AddressFamily = 'IPv4'; Dhcp = $a.dhcp
            ConnectionState = $(if ($a.status -eq 'Up') { 'Connected' } else { 'Disconnected' })
        }
    }
}

function Get-NetIPAddress {
    [CmdletBinding()]
    param([int]$InterfaceIndex, [string]$IPAddress, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-NetIPAddress' $Unsupported
    $state = Read-State
    $hits = @($state.ipAddresses | Where-Object { (-not $InterfaceIndex -or $_.interfaceIndex -eq $InterfaceIndex) -and (-not $IPAddress -or $_.ipAddress -eq $IPAddress) })
    if (-not $hits) { Write-NotFound $PSCmdlet 'MSFT_NetIPAddress' 'IPAddress' $IPAddress }
    foreach ($ip in $hits) { ConvertTo-NetIPAddress $state $ip }
}

function New-NetIPAddress {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][int]$InterfaceIndex,
        [Parameter(Mandatory)][string]$IPAddress,
        [ValidateRange(0, 32)][byte]$PrefixLength = 24,
        [bool]$SkipAsSource,
        [ValidateSet('ActiveStore', 'PersistentStore')][string]$PolicyStore,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'New-NetIPAddress' $Unsupported
    $state = Read-State
    if (-not (Find-Item $state.netAdapters $InterfaceIndex 'ifIndex')) { Write-NotFound $PSCmdlet 'MSFT_NetIPInterface' 'InterfaceIndex' $InterfaceIndex; return }
    $parsed = $null
    if (-not [ipaddress]::TryParse($IPAddress, [ref]$parsed) -or $parsed.AddressFamily -ne 'InterNetwork') { Write-StandInError $PSCmdlet 'The parameter IPAddress is invalid.' 'InvalidArgument' $IPAddress; return }
    if (Find-Item $state.ipAddresses $IPAddress 'ipAddress') { Write-StandInError $PSCmdlet 'Instance MSFT_NetIPAddress already exists' 'ResourceExists' $IPAddress; return }
    $ip = [ordered]@{
        interfaceIndex = $InterfaceIndex; ipAddress = $IPAddress; prefixLength = [int]$PrefixLength
        skipAsSource = $SkipAsSource; policyStore = $(if ($PolicyStore) { $PolicyStore } else { 'PersistentStore' })
    }
    $state.ipAddresses = @($state.ipAddresses) + $ip
    Save-State $state
    ConvertTo-NetIPAddress $state $ip
}

function Remove-NetIPAddress {
    [CmdletBinding(SupportsShouldProcess)]
    param([int]$InterfaceIndex, [string]$IPAddress, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Remove-NetIPAddress' $Unsupported
    $state = Read-State
    $hits = @($state.ipAddresses | Where-Object { (-not $InterfaceIndex -or $_.interfaceIndex -eq $InterfaceIndex) -and (-not $IPAddress -or $_.ipAddress -eq $IPAddress) })
    if (-not $hits) { Write-NotFound $PSCmdlet 'MSFT_NetIPAddress' 'IPAddress' $IPAddress; return }
    $state.ipAddresses = @($state.ipAddresses | Where-Object { $hits -notcontains $_ })
    Save-State $state
}

function Get-NetNeighbor {
    [CmdletBinding()]
    param([ValidateSet('IPv4')][string]$AddressFamily, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-NetNeighbor' $Unsupported
    foreach ($n in (Read-State).neighbors) {
        [pscustomobject]@{ IPAddress = $n.ipAddress; InterfaceIndex = [int]$n.interfaceIndex; State = $n.state; AddressFamily = 'IPv4' }
    }
}

# ------------------------------------------------------------------------------------ registry

function ConvertTo-RegistryKey([string]$Path) {
    # 'HKCU:\Software\...' as the state's registry keys are written; $null for a path that is not
    # in the registry (those go to the real provider cmdlets).
    $p = $Path -replace '^(Microsoft\.PowerShell\.Core\\)?Registry::', '' -replace '/', '\'
    $p = $p -replace '^HKEY_CURRENT_USER', 'HKCU:' -replace '^HKEY_LOCAL_MACHINE', 'HKLM:'
    if ($p -notmatch '^HK(CU|LM):') { return $null }
    $p.TrimEnd('\')
}

function Find-RegistryKey($State, [string]$Key) {
    foreach ($k in $State.registry.Keys) { if ($k -eq $Key) { return $State.registry[$k] } }
}

function Get-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path, [Parameter(Position = 1)][string[]]$Name, [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Get-ItemProperty' $Unsupported
    $key = ConvertTo-RegistryKey $Path
    if (-not $key) { Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters; return }
    $values = Find-RegistryKey (Read-State) $key
    if ($null -eq $values) { Write-StandInError $PSCmdlet "Cannot find path '$Path' because it does not exist." 'ObjectNotFound' $Path; return }
    $out = [ordered]@{}
    foreach ($n in $(if ($Name) { $Name } else { $values.Keys })) {
        $found = @($values.Keys | Where-Object { $_ -eq $n })
        if (-not $found) { Write-StandInError $PSCmdlet "Property $n does not exist at path $Path." 'InvalidArgument' $n; return }
        $out[$found[0]] = $values[$found[0]]
    }
    $out.PSPath = "Microsoft.PowerShell.Core\Registry::$key"
    $out.PSChildName = ($key -split '\\')[-1]
    [pscustomobject]$out
}

function Set-ItemProperty {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Path, [Parameter(Mandatory, Position = 1)][string]$Name,
        [Parameter(Mandatory, Position = 2)]$Value, [ValidateSet('String', 'DWord')][string]$Type,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Set-ItemProperty' $Unsupported
    $key = ConvertTo-RegistryKey $Path
    if (-not $key) { Microsoft.PowerShell.Management\Set-ItemProperty @PSBoundParameters; return }
    $state = Read-State
    $values = Find-RegistryKey $state $key
    if ($null -eq $values) { Write-StandInError $PSCmdlet "Cannot find path '$Path' because it does not exist." 'ObjectNotFound' $Path; return }
    $existing = @($values.Keys | Where-Object { $_ -eq $Name })
    $values[$(if ($existing) { $existing[0] } else { $Name })] = if ($Type -eq 'DWord') { [int]$Value } else { $Value }
    Save-State $state
}

# ------------------------------------------------------------------- COM shortcuts, Add-Type

function New-Object {
    [CmdletBinding(DefaultParameterSetName = 'Net')]
    param(
        [Parameter(ParameterSetName = 'Net', Mandatory, Position = 0)][string]$TypeName,
        [Parameter(ParameterSetName = 'Net', Position = 1)][Alias('Args')][object[]]$ArgumentList,
        [Parameter(ParameterSetName = 'Com', Mandatory)][string]$ComObject,
        [Collections.IDictionary]$Property)
    if ($PSCmdlet.ParameterSetName -eq 'Net') { Microsoft.PowerShell.Utility\New-Object @PSBoundParameters; return }
    if ($ComObject -ne 'WScript.Shell') { Stop-StandIn "New-Object : the stand-in for Windows has no COM object '$ComObject'." }
    $shell = [pscustomobject]@{ PSTypeName = 'System.__ComObject#{41904400-be18-11d3-a28b-00104bd35090}' }
    $shell | Add-Member -MemberType ScriptMethod -Name CreateShortcut -Value {
        param([string]$PathLink)
        if ($PathLink -notmatch '\.(lnk|url)$') { throw 'The shortcut pathname must end with .lnk or .url.' }
        $link = [pscustomobject]@{ FullName = $PathLink; TargetPath = ''; Arguments = ''; WorkingDirectory = ''; IconLocation = ',0'; Description = ''; WindowStyle = 1 }
        $link | Add-Member -MemberType ScriptMethod -Name Save -Value {
            # The stand-in's .lnk is JSON naming what a Windows shortcut holds.
            $fields = [ordered]@{ shortcut = 'Windows shortcut (.lnk) saved by the stand-in for WScript.Shell' }
            foreach ($f in 'TargetPath', 'Arguments', 'WorkingDirectory', 'IconLocation', 'Description', 'WindowStyle') { $fields[$f] = $this.$f }
            [IO.File]::WriteAllText($this.FullName, ($fields | ConvertTo-Json), [Text.UTF8Encoding]::new($false))
        }
        $link
    }
    $shell
}

function Add-Type {
    [CmdletBinding(DefaultParameterSetName = 'FromMember')]
    param(
        [Parameter(ParameterSetName = 'FromMember', Mandatory, Position = 0)][string]$Name,
        [Parameter(ParameterSetName = 'FromMember', Mandatory, Position = 1)][string[]]$MemberDefinition,
        [Parameter(ParameterSetName = 'FromMember')][string]$Namespace,
        [Parameter(ParameterSetName = 'FromSource', Mandatory)][string]$TypeDefinition,
        [Parameter(ParameterSetName = 'FromAssemblyName', Mandatory)][string[]]$AssemblyName,
        [switch]$PassThru,
        [Parameter(ValueFromRemainingArguments)]$Unsupported)
    Assert-Supported 'Add-Type' $Unsupported
    # P/Invoke into the spooler's paper calls binds the class it names to the stand-in's own
    # versions of them (StandInWinspool, StandInGdi). Into any other Windows DLL or entry point it
    # compiles here but can only fail when called, and a failed call leaves the script running on
    # empty values: stop where the Windows-only code comes in.
    $code = "$MemberDefinition $TypeDefinition"
    if ($code -match 'DllImport') {
        $class = $null
        foreach ($import in [regex]::Matches($code, 'DllImport\(\s*"([^"]+)"[^\]]*\][^(]*\s(\w+)\s*\(')) {
            $dll, $entry = $import.Groups[1].Value, $import.Groups[2].Value
            $own = $script:PaperDlls[$dll]
            if ($TypeDefinition -or -not $own -or -not $own.GetMethod($entry) -or ($class -and $class -ne $own)) {
                Stop-StandIn "Add-Type : '$dll' is a Windows DLL; the stand-in for Windows does not have its $entry."
            }
            $class = $own
        }
        $script:TypeAccelerators::Add("$Namespace.$Name", $class)
        return
    }
    $forward = @{} + $PSBoundParameters
    $forward.Remove('Unsupported')
    if ($AssemblyName) {
        # The script's System.Drawing names were bound to the stand-in's GDI+ printing when the
        # module loaded (below): PowerShell 7's own System.Drawing.Common needs Windows' gdiplus.dll.
        if ($AssemblyName -contains 'System.Drawing') { return }
        try { Microsoft.PowerShell.Utility\Add-Type @forward -ErrorAction Stop }
        catch { Stop-StandIn "Add-Type : the stand-in for Windows cannot load '$($AssemblyName -join ', ')': $($_.Exception.Message)" }
        return
    }
    Microsoft.PowerShell.Utility\Add-Type @forward
}

# ------------------------------------------------------- paper calls (winspool.drv, gdi32.dll)

# The paper a printer's driver reports is the state's driverPaper entry for its driver name: the
# forms (id, name, width and height in mm), the extent a custom size may take (none: the driver
# takes no custom size) and the resolution its device contexts measure in. A printer's user
# default page (SetPrinter level 9) is its userPage, as DEVMODE holds it (tenths of a mm); none
# set, it is the driver's first form.

function Get-DriverPaper($State, $Printer) {
    $paper = if ($State.driverPaper) { $State.driverPaper[$Printer.driverName] }
    if ($paper) { $paper } else { @{ forms = @(); dpi = 0 } }
}

function ConvertTo-Page($Form) {
    @{ paperSize = [int]$Form.id; paperWidth = [int]($Form.width * 10); paperLength = [int]($Form.height * 10) }
}

function Get-UserPage($State, $Printer) {
    if ($Printer.userPage) { return $Printer.userPage }
    $first = @((Get-DriverPaper $State $Printer).forms)[0]
    if ($first) { ConvertTo-Page $first } else { @{ paperSize = 0; paperWidth = 0; paperLength = 0 } }
}

# The page the driver makes of a DEVMODE's paper: one of its forms, a custom size (DMPAPER_USER)
# within its extent, or else the page it had.
function Resolve-Page($State, $Printer, [IntPtr]$DevMode) {
    $M = [Runtime.InteropServices.Marshal]
    $fields = $M::ReadInt32($DevMode, 72)
    $id = $M::ReadInt16($DevMode, 78)
    $paper = Get-DriverPaper $State $Printer
    $form = @($paper.forms | Where-Object { $_.id -eq $id })[0]
    if (($fields -band 2) -and $form) { return ConvertTo-Page $form }
    $w = $M::ReadInt16($DevMode, 82); $h = $M::ReadInt16($DevMode, 80); $e = $paper.extent
    if (($fields -band 14) -eq 14 -and $id -eq 256 -and $e -and $w -ge $e.minWidth * 10 -and $w -le $e.maxWidth * 10 -and
        $h -ge $e.minHeight * 10 -and $h -le $e.maxHeight * 10) {
        return @{ paperSize = 256; paperWidth = [int]$w; paperLength = [int]$h }
    }
    Get-UserPage $State $Printer
}

function Write-WideName([IntPtr]$At, [string]$Text, [int]$Chars) {
    # A name field of $Chars WCHARs: the text, cut to leave its terminating zero, then zeros.
    $bytes = [byte[]]::new($Chars * 2)
    $name = [Text.Encoding]::Unicode.GetBytes($Text)
    [Array]::Copy($name, $bytes, [Math]::Min($name.Length, $Chars * 2 - 2))
    [Runtime.InteropServices.Marshal]::Copy($bytes, 0, $At, $bytes.Length)
}

function Write-DevMode([IntPtr]$Out, [string]$Device, $Page) {
    # DEVMODEW with no private part: the device name, dmSpecVersion, dmSize, dmFields
    # (DM_PAPERSIZE | DM_PAPERLENGTH | DM_PAPERWIDTH) and the paper, the rest zero.
    $M = [Runtime.InteropServices.Marshal]
    $M::Copy([byte[]]::new(220), 0, $Out, 220)
    Write-WideName $Out $Device 32
    $M::WriteInt16($Out, 64, 0x401); $M::WriteInt16($Out, 68, 220); $M::WriteInt32($Out, 72, 14)
    $M::WriteInt16($Out, 78, [int16]$Page.paperSize); $M::WriteInt16($Out, 80, [int16]$Page.paperLength); $M::WriteInt16($Out, 82, [int16]$Page.paperWidth)
}

class StandInWinspool {
    # winspool.drv's paper calls, for the printers of the state; a handle names an open printer.
    static [hashtable]$Handles = @{}
    static [long]$Next = 0x5000

    static [int] DeviceCapabilitiesW([string]$device, [string]$port, [int]$capability, [IntPtr]$output, [IntPtr]$devMode) {
        $state = Read-State
        $printer = Find-Item $state.printers $device
        if (-not $printer) { return -1 }
        $paper = Get-DriverPaper $state $printer
        if ($capability -in 4, 5) {
            # DC_MINEXTENT, DC_MAXEXTENT: width and height in one LONG, tenths of a mm.
            $e = $paper.extent
            if (-not $e) { return 0 }
            $w, $h = if ($capability -eq 4) { $e.minWidth, $e.minHeight } else { $e.maxWidth, $e.maxHeight }
            return ([int]($h * 10) -shl 16) -bor [int]($w * 10)
        }
        if ($capability -notin 2, 3, 16) { Stop-StandIn "DeviceCapabilitiesW : the stand-in for Windows does not answer capability $capability." }
        $forms = @($paper.forms)
        $M = [Runtime.InteropServices.Marshal]
        for ($i = 0; $output -ne [IntPtr]::Zero -and $i -lt $forms.Count; $i++) {
            $f = $forms[$i]
            switch ($capability) {
                2 { $M::WriteInt16($output, $i * 2, [int16]$f.id) }
                3 { $M::WriteInt32($output, $i * 8, [int]($f.width * 10)); $M::WriteInt32($output, $i * 8 + 4, [int]($f.height * 10)) }
                16 { Write-WideName ([IntPtr]::Add($output, $i * 128)) $f.name 64 }
            }
        }
        return $forms.Count
    }

    static [bool] OpenPrinter([string]$name, [ref]$handle, [IntPtr]$defaults) {
        $handle.Value = [IntPtr]::Zero
        if (-not (Find-Item (Read-State).printers $name)) { return $false }
        [StandInWinspool]::Next++
        [StandInWinspool]::Handles[[StandInWinspool]::Next] = $name
        $handle.Value = [IntPtr][StandInWinspool]::Next
        return $true
    }

    static [bool] ClosePrinter([IntPtr]$handle) {
        $known = [StandInWinspool]::Handles.ContainsKey([long]$handle)
        [StandInWinspool]::Handles.Remove([long]$handle)
        return $known
    }

    static [int] DocumentPropertiesW([IntPtr]$window, [IntPtr]$handle, [string]$device, [IntPtr]$output, [IntPtr]$inBuffer, [int]$mode) {
        $state = Read-State
        $printer = Find-Item $state.printers ([StandInWinspool]::Handles[[long]$handle])
        if (-not $printer) { return -1 }
        if ($mode -eq 0) { return 220 }
        # DM_IN_BUFFER (8) merges the caller's DEVMODE; DM_OUT_BUFFER (2) writes the result.
        $page = if (($mode -band 8) -and $inBuffer -ne [IntPtr]::Zero) { Resolve-Page $state $printer $inBuffer } else { Get-UserPage $state $printer }
        if ($mode -band 2) { Write-DevMode $output $printer.name $page }
        return 1
    }

    static [bool] SetPrinter([IntPtr]$handle, [int]$level, [IntPtr]$info, [int]$command) {
        if ($level -ne 9) { Stop-StandIn "SetPrinter : the stand-in for Windows sets only level 9 (the user's default DEVMODE), not level $level." }
        $state = Read-State
        $printer = Find-Item $state.printers ([StandInWinspool]::Handles[[long]$handle])
        if (-not $printer) { return $false }
        $printer.userPage = Resolve-Page $state $printer ([Runtime.InteropServices.Marshal]::ReadIntPtr($info))
        Save-State $state
        return $true
    }
}

class StandInGdi {
    # gdi32.dll's printer device contexts: each measures the printer's user default page as it
    # was when the context was made.
    static [hashtable]$Contexts = @{}
    static [long]$Next = 0x6000

    static [IntPtr] CreateDC([string]$driver, [string]$device, [string]$output, [IntPtr]$devMode) {
        if ($driver -ne 'WINSPOOL') { Stop-StandIn "CreateDC : the stand-in for Windows makes device contexts of printers (WINSPOOL) only, not of '$driver'." }
        $state = Read-State
        $printer = Find-Item $state.printers $device
        if (-not $printer) { return [IntPtr]::Zero }
        [StandInGdi]::Next++
        [StandInGdi]::Contexts[[StandInGdi]::Next] = @{ page = Get-UserPage $state $printer; dpi = [int](Get-DriverPaper $state $printer).dpi }
        return [IntPtr][StandInGdi]::Next
    }

    static [int] GetDeviceCaps([IntPtr]$dc, [int]$index) {
        $c = [StandInGdi]::Contexts[[long]$dc]
        if (-not $c) { return 0 }
        # LOGPIXELSX, LOGPIXELSY in dots per inch; PHYSICALWIDTH, PHYSICALHEIGHT in dots.
        if ($index -in 88, 90) { return $c.dpi }
        if ($index -eq 110) { return [Math]::Round($c.page.paperWidth / 254 * $c.dpi) }
        if ($index -eq 111) { return [Math]::Round($c.page.paperLength / 254 * $c.dpi) }
        Stop-StandIn "GetDeviceCaps : the stand-in for Windows does not answer index $index."
        return 0
    }

    static [bool] DeleteDC([IntPtr]$dc) {
        $known = [StandInGdi]::Contexts.ContainsKey([long]$dc)
        [StandInGdi]::Contexts.Remove([long]$dc)
        return $known
    }
}

$script:PaperDlls = @{ 'winspool.drv' = [StandInWinspool]; 'gdi32.dll' = [StandInGdi] }

# ------------------------------------------------------------ GDI+ printing (System.Drawing)

# A PrintDocument prints as the spooler does with a GDI+ job, over the state: each page's
# PrintPage handler draws on a Graphics that draws nothing but keeps the strings it is given, and
# the job (the pages raised, that text one string a line) goes into the printer's queue as
# Out-Printer's does. The names are bound before the script is compiled, so its type literals
# reach these classes and not PowerShell 7's System.Drawing.Common. PointF and RectangleF stay .NET's.

enum StandInGraphicsUnit { Point = 3; Millimeter = 6 }
enum StandInTextRenderingHint { SingleBitPerPixelGridFit = 1 }
enum StandInFontStyle { Regular = 0; Bold = 1 }
enum StandInStringAlignment { Near = 0; Center = 1; Far = 2 }

class StandInInk {
    # [System.Drawing.Brushes] and [System.Drawing.Pens]: the black the scripts draw with.
    static [string]$Black = 'Black'
}

class StandInFont {
    StandInFont([string]$name, [single]$size, [StandInFontStyle]$style, [StandInGraphicsUnit]$unit) { }
}

class StandInStringFormat { [StandInStringAlignment]$Alignment }

class StandInMargins {
    StandInMargins([int]$left, [int]$right, [int]$top, [int]$bottom) { }
}

class StandInPrintController { }

class StandInGraphics {
    $PageUnit
    $TextRenderingHint
    hidden [Collections.Generic.List[string]]$Text

    StandInGraphics([Collections.Generic.List[string]]$text) { $this.Text = $text }

    [void] DrawString([string]$s, $font, $brush, [System.Drawing.RectangleF]$layout) { $this.Text.Add($s) }
    [void] DrawString([string]$s, $font, $brush, [System.Drawing.RectangleF]$layout, $format) { $this.Text.Add($s) }
    [void] DrawRectangle($pen, [single]$x, [single]$y, [single]$width, [single]$height) { }
    [void] DrawLine($pen, [single]$x1, [single]$y1, [single]$x2, [single]$y2) { }
    [void] FillRectangle($brush, [single]$x, [single]$y, [single]$width, [single]$height) { }
    [void] FillPolygon($brush, [System.Drawing.PointF[]]$points) { }
}

class StandInPrintDocument {
    $PrinterSettings = [pscustomobject]@{ PrinterName = '' }
    [string]$DocumentName = 'document'
    $PrintController
    $DefaultPageSettings = [pscustomobject]@{ Margins = $null; PaperSize = $null; Landscape = $false }
    hidden [Collections.Generic.List[scriptblock]]$Handlers = [Collections.Generic.List[scriptblock]]::new()

    [void] add_PrintPage([scriptblock]$handler) { $this.Handlers.Add($handler) }

    [void] Print() {
        $spool = Read-State
        $name = $this.PrinterSettings.PrinterName
        $printer = Find-Item $spool.printers $name
        if ($spool.spooler.status -ne 'Running' -or -not $printer) { throw "Settings to access printer '$name' are not valid." }
        # The page is the printer's user default, in hundredths of an inch.
        $page = Get-UserPage $spool $printer
        $this.DefaultPageSettings.PaperSize = [pscustomobject]@{
            Width = [int][Math]::Round($page.paperWidth / 2.54); Height = [int][Math]::Round($page.paperLength / 2.54)
        }
        $text = [Collections.Generic.List[string]]::new()
        $pages = 0
        do {
            $e = [pscustomobject]@{ Graphics = [StandInGraphics]::new($text); PageSettings = $this.DefaultPageSettings; HasMorePages = $false }
            foreach ($handler in $this.Handlers) { $handler.Invoke($this, $e) }
            $pages++
        } while ($e.HasMorePages)
        Add-Job $spool $printer $this.DocumentName $pages ($text -join "`n")
    }
}

$script:Gdi = @{
    'System.Drawing.Printing.PrintDocument' = [StandInPrintDocument]; 'System.Drawing.Printing.StandardPrintController' = [StandInPrintController]
    'System.Drawing.Printing.Margins' = [StandInMargins]; 'System.Drawing.GraphicsUnit' = [StandInGraphicsUnit]
    'System.Drawing.Text.TextRenderingHint' = [StandInTextRenderingHint]; 'System.Drawing.Brushes' = [StandInInk]; 'System.Drawing.Pens' = [StandInInk]
    'System.Drawing.Font' = [StandInFont]; 'System.Drawing.FontStyle' = [StandInFontStyle]
    'System.Drawing.StringFormat' = [StandInStringFormat]; 'System.Drawing.StringAlignment' = [StandInStringAlignment]
}
foreach ($name in $script:Gdi.Keys) { $script:TypeAccelerators::Add($name, $script:Gdi[$name]) }

# ------------------------------------------------------------------------------- COM ports

class StandInSerialPort {
    # [System.IO.Ports.SerialPort] on the stand-in: the ports are the state's serialPorts, and a
    # printer on one answers the ESC/POS status request DLE EOT n (16 4 n) at its baud rate.
    [string]$PortName
    [int]$BaudRate
    [int]$ReadTimeout = -1
    [int]$WriteTimeout = -1
    [int]$BytesToRead = 0
    hidden [Collections.Generic.Queue[int]]$Pending = [Collections.Generic.Queue[int]]::new()
    hidden $Port

    StandInSerialPort([string]$portName, [int]$baudRate, [string]$parity, [int]$dataBits, [string]$stopBits) {
        $this.PortName = $portName
        $this.BaudRate = $baudRate
    }

    static [string[]] GetPortNames() {
        return [string[]]@((Read-State).serialPorts | ForEach-Object { $_.port })
    }

    [void] Open() {
        $this.Port = Find-Item (Read-State).serialPorts $this.PortName 'port'
        if (-not $this.Port) { throw [IO.IOException]::new("The port '$($this.PortName)' does not exist.") }
        if ($this.Port.inUse) { throw [UnauthorizedAccessException]::new("Access to the port '$($this.PortName)' is denied.") }
    }

    [void] Write([byte[]]$buffer, [int]$offset, [int]$count) {
        $p = $this.Port.printer
        if (-not $p -or $this.Port.baud -ne $this.BaudRate -or $count -ne 3 -or $buffer[$offset] -ne 16 -or $buffer[$offset + 1] -ne 4) { return }
        $answer = switch ($buffer[$offset + 2]) {
            1 { 0x12 -bor $(if ($p.offline) { 0x08 } else { 0 }) }
            2 { 0x12 -bor $(if ($p.coverOpen) { 0x04 } else { 0 }) -bor $(if ($p.paperStop) { 0x20 } else { 0 }) -bor $(if ($p.error) { 0x40 } else { 0 }) }
            4 { 0x12 -bor $(if ($p.paperNearEnd) { 0x0C } else { 0 }) -bor $(if ($p.paperOut) { 0x60 } else { 0 }) }
        }
        if ($null -ne $answer) { $this.Pending.Enqueue($answer); $this.BytesToRead = $this.Pending.Count }
    }

    [int] ReadByte() {
        if ($this.Pending.Count -eq 0) { throw [TimeoutException]::new('The operation has timed out.') }
        $b = $this.Pending.Dequeue()
        $this.BytesToRead = $this.Pending.Count
        return $b
    }

    [void] DiscardInBuffer() { $this.Pending.Clear(); $this.BytesToRead = 0 }

    [void] Close() { $this.Port = $null }
}

$script:TypeAccelerators::Add('System.IO.Ports.SerialPort', [StandInSerialPort])

Export-ModuleMember -Alias pnputil -Function @(
    'Get-Printer', 'Add-Printer', 'Set-Printer', 'Rename-Printer', 'Remove-Printer', 'Get-PrinterDriver', 'Add-PrinterDriver',
    'Get-PrinterPort', 'Add-PrinterPort', 'Get-PrintJob', 'Remove-PrintJob', 'Out-Printer',
    'Get-Service', 'Start-Service', 'Stop-Service', 'Restart-Service', 'Set-Service', 'sc.exe',
    'Get-CimInstance', 'Invoke-CimMethod', 'Set-CimInstance',
    'Get-PnpDevice', 'Get-PnpDeviceProperty', 'Disable-PnpDevice', 'Enable-PnpDevice', 'pnputil.exe',
    'Get-NetAdapter', 'Get-NetIPConfiguration', 'Get-NetIPInterface', 'Get-NetIPAddress', 'New-NetIPAddress', 'Remove-NetIPAddress', 'Get-NetNeighbor',
    'Get-ItemProperty', 'Set-ItemProperty', 'New-Object', 'Add-Type')
