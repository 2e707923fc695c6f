# LAN-Share-Tool local agent: serves the status API and the web page on 127.0.0.1:27421 until it is ended
# from the tray icon (Windows) or by Uninstall.ps1.
Import-Module "$PSScriptRoot/src/LANShare.LanShare.Core.psm1"
$version = (Get-Content -Raw -Encoding UTF8 "$PSScriptRoot/install-receipt.json" | ConvertFrom-Json).Version
$listener = New-Object System.Net.HttpListener
$listener.Prefixes.Add('http://127.0.0.1:27421/')
$listener.Start()
Set-Content "$PSScriptRoot/agent.pid" $PID

# Windows Forms is there only on Windows: elsewhere the agent runs without a tray icon.
if ($env:OS -eq 'Windows_NT') {
    Add-Type -AssemblyName System.Windows.Forms, System.Drawing
    $tray = New-Object System.Windows.Forms.NotifyIcon
    $tray.Icon = [System.Drawing.SystemIcons]::Application
    $tray.Text = 'LAN-Share-Tool'
    $tray.ContextMenuStrip = New-Object System.Windows.Forms.ContextMenuStrip
    [void]$tray.ContextMenuStrip.Items.Add('結束本機服務', $null, { $listener.Stop() })
    $tray.Visible = $true
}

# Stopping the listener fails the pending request, which ends the loop.
while ($listener.IsListening) {
    $task = $listener.GetContextAsync()
    try {
        while (-not $task.Wait(100)) { if ($tray) { [System.Windows.Forms.Application]::DoEvents() } }
        Invoke-LanShareRequest $task.Result $version "$PSScriptRoot/web"
    } catch {}
}
if ($tray) { $tray.Dispose() }
Remove-Item "$PSScriptRoot/agent.pid"
