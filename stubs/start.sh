#!/bin/sh
# Starts the program under Mono with the stand-ins: the Windows API libraries, the KNX device
# stand-in answering on loopback with stubs/devices.json, and stubs/update.json served on
# 127.0.0.1:8765 as the update manifest. Run it with DISPLAY set, or under xvfb-run.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/build.sh"
dotnet build "$root/src/KnxScanner.csproj" -nologo -v quiet
python3 "$root/stubs/knx_device.py" "$root/stubs/devices.json" &
devices=$!
python3 -m http.server --bind 127.0.0.1 --directory "$root/stubs" 8765 >/dev/null 2>&1 &
manifest=$!
trap 'kill $devices $manifest' EXIT
# Selects the loopback adapter, so a scan stays on this machine, and points the update check at
# the served manifest. The settings live in the program's app-data folder, named by the hidden
# string Strings.apu() ("apu" with the stand-in).
python3 - "${XDG_CONFIG_HOME:-$HOME/.config}/apu/settings.json" <<'PY'
import json, os, sys
path = sys.argv[1]
os.makedirs(os.path.dirname(path), exist_ok=True)
settings = json.load(open(path)) if os.path.exists(path) else {}
settings["Title"] = "lo"
settings["UpdateUrl"] = "http://127.0.0.1:8765/update.json"
json.dump(settings, open(path, "w"))
PY
LD_LIBRARY_PATH="$root/stubs/lib" mono "$root/src/bin/Debug/net48/KnxScanner.exe"
