#!/bin/sh
# Starts the program under Mono with the stand-ins: the Windows API libraries, and the KNX
# device stand-in answering on loopback with stubs/devices.json. Run it with DISPLAY set, or
# under xvfb-run.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/build.sh"
dotnet build "$root/src/KnxScanner.csproj" -nologo -v quiet
python3 "$root/stubs/knx_device.py" "$root/stubs/devices.json" &
devices=$!
trap 'kill $devices' EXIT
# Selects the loopback adapter, so a scan stays on this machine. The settings live in the
# program's app-data folder, named by the hidden string Strings.apu() ("apu" with the stand-in).
python3 - "${XDG_CONFIG_HOME:-$HOME/.config}/apu/settings.json" <<'PY'
import json, os, sys
path = sys.argv[1]
os.makedirs(os.path.dirname(path), exist_ok=True)
settings = json.load(open(path)) if os.path.exists(path) else {}
settings["Title"] = "lo"
json.dump(settings, open(path, "w"))
PY
LD_LIBRARY_PATH="$root/stubs/lib" mono "$root/src/bin/Debug/net48/KnxScanner.exe"
