# A STAND-IN for the NSIS installer that starts Setup (CaldaLin.exe). It is not the real installer and
# does nothing but its side of the exchange: it starts Setup with --state, --pid, --dir, --size and
# --version (and --update), waits for "install" or "cancel" in <state>.ui, and on "install" copies
# -From into -Dir, writes "done" and the path of the app's exe into <state>.nsis, and ends.
# Closing it before it writes "done" is how Setup's "SETUP STOPPED" screen is reached.
#
#   pwsh stubs/installer.ps1 -From <folder to install> -Dir <install folder> [-Setup <CaldaLin.exe>] [-Version 1.0] [-Update]
param(
    [Parameter(Mandatory = $true)][string]$From,
    [Parameter(Mandatory = $true)][string]$Dir,
    [string]$Setup = (Join-Path $PSScriptRoot '../src/bin/Debug/net48/CaldaLin.exe'),
    [string]$Version = '1.0',
    [switch]$Update
)
$ErrorActionPreference = 'Stop'

$state = Join-Path ([System.IO.Path]::GetTempPath()) 'alvirel-setup'
Remove-Item -Path "$state.ui", "$state.nsis" -ErrorAction SilentlyContinue

$bytes = (Get-ChildItem -LiteralPath $From -Recurse -File | Measure-Object -Property Length -Sum).Sum
$sizeKb = [long][math]::Ceiling([double]$bytes / 1024)
$arguments = @('--state', "`"$state`"", '--pid', $PID, '--dir', "`"$Dir`"", '--size', $sizeKb, '--version', $Version)
if ($Update) { $arguments += '--update' }
$setupProcess = Start-Process -FilePath $Setup -ArgumentList $arguments -PassThru

# Setup writes one word; it has ended without one when the user closed it before any was written.
$said = ''
while ($said -ne 'install') {
    Start-Sleep -Milliseconds 200
    $said = "$(Get-Content -LiteralPath "$state.ui" -Raw -ErrorAction SilentlyContinue)".Trim()
    if ($said -eq 'cancel') { Write-Host 'Setup said cancel.'; exit 1 }
    if ($said -ne 'install' -and $setupProcess.HasExited) { Write-Host 'Setup ended without a word.'; exit 1 }
}

Write-Host "Installing $From into $Dir ($sizeKb KB)."
New-Item -ItemType Directory -Force -Path $Dir | Out-Null
Copy-Item -Path (Join-Path $From '*') -Destination $Dir -Recurse -Force
Set-Content -LiteralPath "$state.nsis" -Value @('done', (Join-Path $Dir 'AlviRelPDF.exe'))
Write-Host 'done'
