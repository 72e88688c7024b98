#!/bin/sh
# Builds the win32 stand-in beside the program, where Mono looks for dwmapi.dll and user32.dll.
set -e
here=$(dirname "$0")
out=${1:-$here/../../Bratadex/bin/Debug/net48}
mkdir -p "$out"
for lib in dwmapi user32; do gcc -shared -fPIC -o "$out/lib$lib.so" "$here/win32.c"; done
