#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: the pty modem-line shim, the Icom radio and the winmm
# sound devices.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -o out/libptyshim.so serial/ptyshim.c -ldl
mcs -nologo -warn:0 -out:out/IcomRadio.exe radio/IcomRadio.cs
gcc -shared -fPIC -O2 -Wall -o out/libwinmm.so winmm/winmm.c -lpthread
