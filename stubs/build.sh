#!/bin/sh
# Builds the Windows API stand-in (winapi.c) into the three libraries Mono loads for it.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for name in user32 dwmapi uxtheme; do gcc -shared -fPIC -o "lib/lib$name.so" winapi.c; done
