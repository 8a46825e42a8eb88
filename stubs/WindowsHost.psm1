# Stand-in for the Windows commands that CyveBex's scripts call and PowerShell 7 lacks off Windows:
# CIM classes, services, storage and the Windows Update agent. Each answers from the machine
# description in windows-host.json (or the file that CYVEBEX_WINDOWS_HOST names). Service state
# changes are kept in a state file in the temp folder, outside the checkout.

$script:DescriptionPath = if ($env:CYVEBEX_WINDOWS_HOST) { $env:CYVEBEX_WINDOWS_HOST } else { Join-Path $PSScriptRoot 'windows-host.json' }
$script:StatePath = Join-Path ([IO.Path]::GetTempPath()) 'cyvebex-windows-host-services.json'

function Get-HostDescription {
    Get-Content -Raw $script:DescriptionPath | ConvertFrom-Json
}

function Get-ServiceStates {
    if (Test-Path $script:StatePath) { Get-Content -Raw $script:StatePath | ConvertFrom-Json -AsHashtable } else { @{} }
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Filter)

    $instances = @((Get-HostDescription).$ClassName) -ne $null
    if ($ClassName -eq 'Win32_Service') {
        $states = Get-ServiceStates
        foreach ($service in $instances) {
            if ($states.ContainsKey($service.Name)) { $service.State = $states[$service.Name] }
        }
    }

    # Only the form Property=Value, with or without quotes, is understood.
    if ($Filter -match "^\s*(\w+)\s*=\s*'?([^']*?)'?\s*$") {
        $property = $Matches[1]
        $value = $Matches[2]
        $instances = @($instances | Where-Object { "$($_.$property)" -eq $value })
    }
    $instances
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name)

    foreach ($serviceName in $Name) {
        $service = Get-CimInstance Win32_Service -Filter "Name='$serviceName'"
        if (-not $service) {
            Write-Error "Cannot find any service with service name '$serviceName'."
            continue
        }
        [pscustomobject]@{ Name = $service.Name; DisplayName = $service.DisplayName; Status = $service.State }
    }
}

function Set-ServiceState([string]$Name, [string]$State) {
    $service = Get-CimInstance Win32_Service -Filter "Name='$Name'"
    if (-not $service) { throw "Cannot find any service with service name '$Name'." }
    if ($State -eq 'Running' -and $service.StartMode -eq 'Disabled') {
        throw "Service '$($service.DisplayName) ($($service.Name))' cannot be started because it is disabled."
    }

    $states = Get-ServiceStates
    $states[$service.Name] = $State
    $states | ConvertTo-Json | Set-Content $script:StatePath
}

function Start-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name)
    Set-ServiceState $Name 'Running'
}

function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
    Set-ServiceState $Name 'Stopped'
}

function Restart-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
    Set-ServiceState $Name 'Stopped'
    Set-ServiceState $Name 'Running'
}

function Get-PhysicalDisk { [CmdletBinding()] param() (Get-HostDescription).PhysicalDisk }
function Get-Disk { [CmdletBinding()] param() (Get-HostDescription).Disk }
function Get-Partition { [CmdletBinding()] param() (Get-HostDescription).Partition }

function New-Object {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$TypeName,
        [Parameter(Position = 1)][object[]]$ArgumentList,
        [string]$ComObject,
        [hashtable]$Property)

    if (-not $ComObject) { return Microsoft.PowerShell.Utility\New-Object @PSBoundParameters }
    if ($ComObject -ne 'Microsoft.Update.Session') { throw "Retrieving the COM class factory for '$ComObject' failed: class not registered." }

    $searcher = [pscustomobject]@{}
    # Search honours only the Type part of the criteria; every pending update is not installed
    # and not hidden.
    $searcher | Add-Member ScriptMethod Search {
        param([string]$Criteria)
        $updates = @((Get-HostDescription).PendingUpdates) -ne $null
        if ($Criteria -match "Type='(\w+)'") {
            $type = $Matches[1]
            $updates = @($updates | Where-Object Type -eq $type)
        }
        [pscustomobject]@{ Updates = $updates }
    }
    $searcher | Add-Member ScriptMethod GetTotalHistoryCount { (@((Get-HostDescription).UpdateHistory) -ne $null).Count }
    $searcher | Add-Member ScriptMethod QueryHistory {
        param([int]$Start, [int]$Count)
        @((Get-HostDescription).UpdateHistory) | Select-Object -Skip $Start -First $Count
    }

    $session = [pscustomobject]@{ Searcher = $searcher }
    $session | Add-Member ScriptMethod CreateUpdateSearcher { $this.Searcher } -PassThru
}
