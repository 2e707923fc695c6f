# Ends the running LAN-Share-Tool agent by the id it recorded, then removes the program folder this script stands in.
$pidFile = Join-Path $PSScriptRoot 'agent.pid'
if (Test-Path $pidFile) { Stop-Process -Id (Get-Content $pidFile) -Force -ErrorAction SilentlyContinue }
Remove-Item -Recurse -Force $PSScriptRoot
