#!/usr/bin/env bash
# Stand-in for the Windows host that these machines lack. It lays out a Windows folder under the temp
# folder, whose System32\WindowsPowerShell\v1.0\powershell.exe (as one file name with backslashes,
# which Mono checks, and as a path with slashes, which Mono runs) starts the PowerShell dotnet tool
# with the stand-in Appx module of stubs/Appx, then runs the setup helper under Mono in that folder.
# Usage: stubs/windows.sh MODE [options]; SETUP_HELPER may name another copy of the exe.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
helper=$(readlink -f "${SETUP_HELPER:-$root/src/Sources/Setup/bin/Debug/net48/ObfusGated.SetupHelper.exe}")
windows=${TMPDIR:-/tmp}/ObfusGated-windows
mkdir -p "$windows/System32/WindowsPowerShell/v1.0"
printf '#!/bin/sh\ncd "%s" && exec dotnet tool run pwsh "$@"\n' "$root" > "$windows/powershell"
chmod +x "$windows/powershell"
ln -sf ../../../powershell "$windows/System32/WindowsPowerShell/v1.0/powershell.exe"
ln -sf powershell "$windows/System32\\WindowsPowerShell\\v1.0\\powershell.exe"
export PSModulePath="$root/stubs${PSModulePath:+:$PSModulePath}"
cd "$windows"
exec mono "$helper" "$@"
