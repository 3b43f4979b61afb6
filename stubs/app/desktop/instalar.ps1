# Stand-in for the app's own install script: copies the app folder it came in to
# LocalApplicationData/Programs/Conecta IFC, where Setup.cs opens the exe.
$ErrorActionPreference = 'Stop'
$PSNativeCommandUseErrorActionPreference = $true
$destino = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs/Conecta IFC'
New-Item -ItemType Directory -Force $destino | Out-Null
Copy-Item -Recurse -Force (Join-Path $PSScriptRoot '../*') $destino
# Mono's ZipFile.ExtractToDirectory drops the run bit.
chmod +x (Join-Path $destino 'ConectaIFC.exe')
