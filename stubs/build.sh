#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: the pty modem-line shim and the Icom radio.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -o out/libptyshim.so serial/ptyshim.c -ldl
mcs -nologo -warn:0 -out:out/IcomRadio.exe radio/IcomRadio.cs
