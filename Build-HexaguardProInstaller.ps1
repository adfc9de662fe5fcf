<#
 Builds the setup with the application embedded: copies the given HexaguardPro.exe to
 src/Payload, where the project file takes it in as a resource, and publishes the setup as one
 self-contained exe for win-x64. A single file is needed because install copies only the setup's
 own exe into the install folder as the uninstaller.
#>
param(
    [Parameter(Mandatory = $true)]
    [string] $ApplicationExe,
    [string] $OutputDirectory = (Join-Path $PSScriptRoot 'publish')
)

$ErrorActionPreference = 'Stop'

$payloadDirectory = Join-Path $PSScriptRoot 'src/Payload'
New-Item -ItemType Directory -Force -Path $payloadDirectory | Out-Null
Copy-Item -LiteralPath $ApplicationExe -Destination (Join-Path $payloadDirectory 'HexaguardPro.exe') -Force

dotnet publish (Join-Path $PSScriptRoot 'src/HexaguardPro.Setup.csproj') -c Release -r win-x64 --self-contained true `
    -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true -o $OutputDirectory
if ($LASTEXITCODE -ne 0) {
    throw 'Das Setup konnte nicht veröffentlicht werden.'
}

Write-Host ('Setup erstellt: ' + (Join-Path $OutputDirectory 'HexaguardPro.Setup.exe'))
