# Collects the Windows facts of the security report (WindowsFacts) and prints them as one JSON line.
# Run by PowerShellFactsCollector on Windows only; what can't be read goes into "errors".
$ErrorActionPreference = 'Stop'
$facts = [ordered]@{ errors = [ordered]@{} }
$principal = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
$facts.account = [Security.Principal.WindowsIdentity]::GetCurrent().Name
$facts.elevated = $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
try {
    $cv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
    $facts.edition = @{ productName = $cv.ProductName; editionId = $cv.EditionID; installationType = $cv.InstallationType; build = $cv.CurrentBuild }
} catch { $facts.errors.edition = $_.Exception.Message }
try {
    $facts.volumes = @(Get-CimInstance -Namespace 'root\cimv2\Security\MicrosoftVolumeEncryption' -ClassName Win32_EncryptableVolume |
        ForEach-Object { @{ drive = $_.DriveLetter; source = 'wmi'; protectionStatus = [int]$_.ProtectionStatus; conversionStatus = [int]($_.GetConversionStatus().ConversionStatus) } })
} catch { $facts.errors.volumes = $_.Exception.Message }
try {
    $mp = Get-MpComputerStatus
    $facts.defender = @{ serviceEnabled = $mp.AMServiceEnabled; antivirusEnabled = $mp.AntivirusEnabled; realTimeProtectionEnabled = $mp.RealTimeProtectionEnabled
        signaturesUpdated = $mp.AntivirusSignatureLastUpdated.ToString('o'); runningMode = $mp.AMRunningMode }
} catch { $facts.errors.defender = $_.Exception.Message }
try {
    $facts.antivirus = @(Get-CimInstance -Namespace 'root\SecurityCenter2' -ClassName AntiVirusProduct |
        ForEach-Object { @{ name = $_.displayName; state = [int]$_.productState } })
} catch { $facts.errors.antivirus = $_.Exception.Message }
try {
    $profiles = Get-NetFirewallProfile
    $facts.firewall = @{ domain = [bool]($profiles | Where-Object Name -eq 'Domain').Enabled; private = [bool]($profiles | Where-Object Name -eq 'Private').Enabled; public = [bool]($profiles | Where-Object Name -eq 'Public').Enabled }
} catch { $facts.errors.firewall = $_.Exception.Message }
try {
    $rule = Get-NetFirewallRule -DisplayName 'CustomerPortal*' -ErrorAction SilentlyContinue | Select-Object -First 1
    if ($rule) { $facts.portalRule = @{ exists = $true; enabled = ($rule.Enabled -eq 'True'); remote = @(($rule | Get-NetFirewallAddressFilter).RemoteAddress) } }
    else { $facts.portalRule = @{ exists = $false; enabled = $false; remote = @() } }
} catch { $facts.errors.portalRule = $_.Exception.Message }
try {
    $hotfix = Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1
    if ($hotfix) { $facts.lastUpdate = @{ installedOn = $hotfix.InstalledOn.ToString('o'); id = $hotfix.HotFixID } }
} catch { $facts.errors.lastUpdate = $_.Exception.Message }
$facts | ConvertTo-Json -Depth 5 -Compress
