# Stand-in for Windows' Appx module, which Linux lacks: only the three cmdlets that the setup
# helper calls. Packages are registered as folders under <temp>/ObfusGated-appx, one per full name.
$registry = Join-Path ([IO.Path]::GetTempPath()) 'ObfusGated-appx'

function Get-AppxPackage {
    [CmdletBinding()]
    param([string]$Name)
    if (-not (Test-Path $registry)) { return }
    foreach ($folder in Get-ChildItem $registry -Directory) {
        $identity = ([xml](Get-Content -Raw (Join-Path $folder.FullName 'AppxManifest.xml'))).Package.Identity
        if ($identity.Name -like $Name) {
            [pscustomobject]@{ Name = $identity.Name; Version = $identity.Version; PackageFullName = $folder.Name }
        }
    }
}

function Add-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Path, [switch]$ForceApplicationShutdown)
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    $zip = [IO.Compression.ZipFile]::OpenRead((Resolve-Path $Path))
    try {
        $entry = $zip.GetEntry('AppxManifest.xml')
        if (-not $entry) { throw "$Path has no AppxManifest.xml" }
        $reader = New-Object IO.StreamReader($entry.Open())
        $manifest = $reader.ReadToEnd()
        $reader.Dispose()
    } finally {
        $zip.Dispose()
    }
    $identity = ([xml]$manifest).Package.Identity
    # The publisher id: the first 64 bits of the SHA-256 of the publisher (UTF-16), in Crockford's base32.
    $hash = [Security.Cryptography.SHA256]::HashData([Text.Encoding]::Unicode.GetBytes($identity.Publisher))
    $bits = (-join ($hash[0..7] | ForEach-Object { [Convert]::ToString($_, 2).PadLeft(8, '0') })) + '0'
    $publisherId = -join (0..12 | ForEach-Object { '0123456789abcdefghjkmnpqrstvwxyz'[[Convert]::ToInt32($bits.Substring($_ * 5, 5), 2)] })
    $architecture = if ($identity.ProcessorArchitecture) { $identity.ProcessorArchitecture } else { 'neutral' }
    $folder = Join-Path $registry ($identity.Name + '_' + $identity.Version + '_' + $architecture + '__' + $publisherId)
    [IO.Directory]::CreateDirectory($folder) | Out-Null
    [IO.File]::WriteAllText((Join-Path $folder 'AppxManifest.xml'), $manifest)
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Package)
    $folder = Join-Path $registry $Package
    if (-not (Test-Path $folder)) {
        Write-Error "Package $Package is not installed."
        return
    }
    Remove-Item -Recurse -Force $folder
}
