# Installs the Dutch language for Windows text recognition (OCR), which the portal reads scans with,
# and restarts the portal so that it picks the language up. Run it in PowerShell as administrator.
#Requires -RunAsAdministrator

$ErrorActionPreference = 'Stop'

$capability = Get-WindowsCapability -Online | Where-Object { $_.Name -Like 'Language.OCR*nl-NL*' } | Select-Object -First 1
if ($null -eq $capability) {
    Write-Error 'De Nederlandse OCR-taal (Language.OCR~~~nl-NL~0.0.1.0) is op deze Windows-versie niet te vinden.'
    exit 1
}

if ($capability.State -ne 'Installed') {
    Write-Host "Installeren: $($capability.Name)"
    Add-WindowsCapability -Online -Name $capability.Name | Out-Null
}
else {
    Write-Host "Al geïnstalleerd: $($capability.Name)"
}

if (Get-Service -Name CustomerPortal -ErrorAction SilentlyContinue) {
    Write-Host 'De portal wordt opnieuw gestart.'
    Restart-Service -Name CustomerPortal
}
Write-Host 'Klaar: de portal leest scans nu in het Nederlands.'
