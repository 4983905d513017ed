# Stand-in for Windows: functions named as the Windows cmdlets and programs that GalveVex's
# PowerShell scripts call. They read and change json files in the folder named by
# GALVEVEX_WINDOWS_STATE; a control or class missing from the state fails as the cmdlet does on
# Windows when it can't answer.

function Get-StatePath([string] $Name) {
    $folder = $env:GALVEVEX_WINDOWS_STATE
    if (-not $folder) { $folder = Join-Path (Get-Location) 'windows-state' }
    New-Item -ItemType Directory -Force -Path $folder | Out-Null
    Join-Path $folder "$Name.json"
}

function Read-State([string] $Name, $Default = $null) {
    $path = Get-StatePath $Name
    if (-not (Test-Path $path)) { return $Default }
    Get-Content -Raw -Path $path | ConvertFrom-Json -AsHashtable
}

function Write-State([string] $Name, $Value) {
    ConvertTo-Json -InputObject $Value -Depth 10 | Set-Content -Path (Get-StatePath $Name) -Encoding utf8
}

function Read-Control([string] $File, [string] $Key, [string] $Message) {
    $state = Read-State $File @{}
    if (-not $state.ContainsKey($Key)) { throw $Message }
    $state[$Key]
}

function ConvertTo-Objects($Items) { foreach ($item in @($Items)) { if ($null -ne $item) { [pscustomobject]$item } } }

# Printers (printers.json: Ports and Printers).
function Get-PrinterPort {
    [CmdletBinding()] param([string] $Name)
    $ports = @((Read-State 'printers' @{}).Ports | Where-Object { $_ -and (-not $Name -or $_.Name -eq $Name) })
    if ($Name -and $ports.Count -eq 0) { Write-Error "No MSFT_PrinterPort objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    ConvertTo-Objects $ports
}

function Add-PrinterPort {
    [CmdletBinding()] param([Parameter(Mandatory)] [string] $Name, [Parameter(Mandatory)] [string] $PrinterHostAddress)
    $state = Read-State 'printers' @{}
    if (@($state.Ports | Where-Object { $_ -and $_.Name -eq $Name }).Count -gt 0) { throw "The specified port already exists." }
    $state.Ports = @($state.Ports | Where-Object { $_ }) + @(@{ Name = $Name; PrinterHostAddress = $PrinterHostAddress })
    Write-State 'printers' $state
}

function Get-Printer {
    [CmdletBinding()] param([string] $Name)
    $printers = @((Read-State 'printers' @{}).Printers | Where-Object { $_ -and (-not $Name -or $_.Name -eq $Name) })
    if ($Name -and $printers.Count -eq 0) { Write-Error "No MSFT_Printer objects found with property 'Name' equal to '$Name'." -Category ObjectNotFound; return }
    ConvertTo-Objects $printers
}

function Add-Printer {
    [CmdletBinding()] param([Parameter(Mandatory)] [string] $Name, [string] $DriverName, [string] $PortName)
    $state = Read-State 'printers' @{}
    if (@($state.Ports | Where-Object { $_ -and $_.Name -eq $PortName }).Count -eq 0) { throw "The specified port does not exist." }
    if (@($state.Printers | Where-Object { $_ -and $_.Name -eq $Name }).Count -gt 0) { throw "The specified printer already exists." }
    $state.Printers = @($state.Printers | Where-Object { $_ }) + @(@{ Name = $Name; DriverName = $DriverName; PortName = $PortName })
    Write-State 'printers' $state
}

# Security (security.json: Defender, FirewallProfiles, BitLockerVolumes, Tpm, SecureBoot,
# Administrators; Scans records Start-MpScan).
function Get-MpComputerStatus { [CmdletBinding()] param() [pscustomobject](Read-Control 'security' 'Defender' 'Microsoft Defender não está disponível.') }
function Get-NetFirewallProfile { [CmdletBinding()] param() ConvertTo-Objects (Read-Control 'security' 'FirewallProfiles' 'Acesso negado ao firewall.') }
function Get-Tpm { [CmdletBinding()] param() [pscustomobject](Read-Control 'security' 'Tpm' 'Acesso negado ao TPM.') }
function Confirm-SecureBootUEFI { [CmdletBinding()] param() [bool](Read-Control 'security' 'SecureBoot' 'Cmdlet not supported on this platform.') }

function Get-BitLockerVolume {
    [CmdletBinding()] param([string] $MountPoint)
    ConvertTo-Objects (Read-Control 'security' 'BitLockerVolumes' 'BitLocker não está disponível.' | Where-Object { -not $MountPoint -or $_.MountPoint -eq $MountPoint })
}

function Get-LocalGroupMember {
    [CmdletBinding()] param([Parameter(Mandatory)] [string] $Group)
    $groups = Read-Control 'security' 'Administrators' 'Grupo não encontrado.'
    if ($Group -notin @('Administradores', 'Administrators')) { throw "Group $Group was not found." }
    foreach ($member in @($groups)) { [pscustomobject]@{ Name = $member } }
}

function Start-MpScan {
    [CmdletBinding()] param([string] $ScanType = 'QuickScan')
    $state = Read-State 'security' @{}
    if (-not $state.ContainsKey('Defender')) { throw 'Microsoft Defender não está disponível.' }
    $state.Scans = @($state.Scans | Where-Object { $_ }) + @(@{ ScanType = $ScanType; StartedAt = (Get-Date).ToString('o') })
    Write-State 'security' $state
}

# System Restore (restore.json: Enabled and Points).
function Checkpoint-Computer {
    [CmdletBinding()] param([Parameter(Mandatory)] [string] $Description, [string] $RestorePointType = 'MODIFY_SETTINGS')
    $state = Read-State 'restore' @{}
    if (-not $state.Enabled) { throw 'A Restauração do Sistema está desativada.' }
    $state.Points = @($state.Points | Where-Object { $_ }) + @(@{ Description = $Description; Type = $RestorePointType; CreatedAt = (Get-Date).ToString('o') })
    Write-State 'restore' $state
}

# CIM (cim.json: one list of instances per class name).
function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Mandatory, Position = 0)] [string] $ClassName)
    $classes = Read-State 'cim' @{}
    if (-not $classes.ContainsKey($ClassName)) { throw "Invalid class: $ClassName" }
    ConvertTo-Objects $classes[$ClassName]
}

# Diagnostics (diagnostics.json: PhysicalDisks, Events with LogName and Level, SystemFilesCorrupt,
# ComponentStoreCorrupt; Repairs records sfc and DISM runs).
function Get-PhysicalDisk { [CmdletBinding()] param() ConvertTo-Objects (Read-Control 'diagnostics' 'PhysicalDisks' 'Acesso negado ao armazenamento.') }

function Get-WinEvent {
    [CmdletBinding()] param([hashtable] $FilterHashtable, [int] $MaxEvents = [int]::MaxValue)
    $events = @(Read-Control 'diagnostics' 'Events' 'O log de eventos não está acessível.' | Where-Object {
        $_.LogName -eq $FilterHashtable.LogName -and $_.Level -in @($FilterHashtable.Level) -and [datetime]$_.TimeCreated -ge $FilterHashtable.StartTime })
    if ($events.Count -eq 0) { Write-Error 'No events were found that match the specified selection criteria.' -ErrorId 'NoMatchingEventsFound'; return }
    ConvertTo-Objects ($events | Sort-Object { [datetime]$_.TimeCreated } -Descending | Select-Object -First $MaxEvents)
}

function Invoke-Repair([string] $Program, [string] $Key, [string] $Repaired, [string] $Clean) {
    $state = Read-State 'diagnostics' @{}
    $state.Repairs = @($state.Repairs | Where-Object { $_ }) + @(@{ Program = $Program; At = (Get-Date).ToString('o') })
    if ($state[$Key]) { $state[$Key] = $false; $Repaired } else { $Clean }
    Write-State 'diagnostics' $state
    $global:LASTEXITCODE = 0
}

function sfc {
    if ($args -notcontains '/scannow') { 'Uso: sfc /scannow'; $global:LASTEXITCODE = 1; return }
    Invoke-Repair 'sfc' 'SystemFilesCorrupt' 'A Proteção de Recursos do Windows encontrou arquivos corrompidos e os reparou.' 'A Proteção de Recursos do Windows não encontrou violações de integridade.'
}

function DISM {
    if (($args -join ' ') -notmatch '/Online /Cleanup-Image /RestoreHealth') { 'Erro: 87'; $global:LASTEXITCODE = 87; return }
    Invoke-Repair 'DISM' 'ComponentStoreCorrupt' 'A operação de restauração foi concluída com êxito.' 'Nenhuma corrupção do repositório de componentes foi detectada.'
}

# Drivers (cim.json Win32_PnPSignedDriver and Win32_PnPEntity; DriverStore/<published name> holds
# the files of each added driver). Get-AuthenticodeSignature is PowerShell's own cmdlet, loaded with
# every runspace, so no module can stand in for it; a driver added here is unsigned.
function Get-DriverStorePath([string] $PublishedName) { Join-Path (Split-Path (Get-StatePath 'cim')) "DriverStore/$PublishedName" }

function Add-StoreDriver([string] $InfPath) {
    $version = @{}; $section = ''
    foreach ($line in Get-Content -LiteralPath $InfPath) {
        if ($line -match '^\s*\[(.+)\]') { $section = $Matches[1]; continue }
        if ($section -eq 'Version' -and $line -match '^\s*(\w+)\s*=\s*(.+?)\s*$') { $version[$Matches[1]] = $Matches[2].Trim('"') }
    }
    $classes = Read-State 'cim' @{}
    $drivers = @($classes['Win32_PnPSignedDriver'] | Where-Object { $_ })
    $number = 1; while (@($drivers | Where-Object { $_.InfName -eq "oem$number.inf" }).Count -gt 0) { $number++ }
    $published = "oem$number.inf"
    $store = Get-DriverStorePath $published
    New-Item -ItemType Directory -Force -Path $store | Out-Null
    Copy-Item -Path (Join-Path (Split-Path $InfPath) '*') -Destination $store
    $date, $driverVersion = "$($version['DriverVer'])" -split ','
    $deviceId = "ROOT\GALVEVEX\{0:D4}" -f $number
    $classes['Win32_PnPSignedDriver'] = $drivers + @(@{
        DeviceID = $deviceId; DeviceName = [IO.Path]::GetFileNameWithoutExtension($InfPath); Manufacturer = $version['Provider']
        DeviceClass = $version['Class']; InfName = $published; DriverProviderName = $version['Provider']; DriverVersion = $driverVersion
        DriverDate = $(if ($date) { ([datetime]$date).ToString('o') }); IsSigned = $false; Signer = $null })
    $classes['Win32_PnPEntity'] = @($classes['Win32_PnPEntity'] | Where-Object { $_ }) + @(@{ DeviceID = $deviceId; ConfigManagerErrorCode = 0; Status = 'OK' })
    Write-State 'cim' $classes
    "Pacote de driver adicionado com êxito. Nome publicado: $published"
}

function pnputil {
    $global:LASTEXITCODE = 0
    switch ($args[0]) {
        '/add-driver' { Add-StoreDriver $args[1] }
        '/export-driver' {
            $store = Get-DriverStorePath $args[1]
            if (-not (Test-Path $store)) { "Pacote de driver $($args[1]) não encontrado."; $global:LASTEXITCODE = 2; return }
            Copy-Item -Path (Join-Path $store '*') -Destination $args[2]
            "Pacote de driver exportado com êxito."
        }
        default { 'Parâmetros inválidos.'; $global:LASTEXITCODE = 87 }
    }
}

Export-ModuleMember -Function Get-PrinterPort, Add-PrinterPort, Get-Printer, Add-Printer, Get-MpComputerStatus,
    Get-NetFirewallProfile, Get-BitLockerVolume, Get-Tpm, Confirm-SecureBootUEFI, Get-LocalGroupMember, Start-MpScan,
    Checkpoint-Computer, Get-CimInstance, Get-PhysicalDisk, Get-WinEvent, sfc, DISM, pnputil
