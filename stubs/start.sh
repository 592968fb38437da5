#!/bin/sh
# Starts the program under Mono with the Windows API stand-in (run it with DISPLAY set, or
# under xvfb-run).
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/build.sh"
dotnet build "$root/src/KnxScanner.csproj" -nologo -v quiet
LD_LIBRARY_PATH="$root/stubs/lib" mono "$root/src/bin/Debug/net48/KnxScanner.exe"
