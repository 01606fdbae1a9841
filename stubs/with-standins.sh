#!/usr/bin/env bash
# Runs a command with the stand-ins in place: builds them, preloads the pty shim into Mono, puts
# the winmm sound devices on LD_LIBRARY_PATH and the Explorer stand-in on PATH and, with --radio,
# puts the stand-in IC-7300 on the serial line /dev/ttyUSB_CIV for as long as the command runs.
# Tests start their own radios (tests/SilverShadow.Tests/Radio.cs).
#
#   stubs/with-standins.sh [--radio] command...
#
# SS_WAVEIN_FILE names the WAV file the audio input plays, SS_WAVEOUT_FILE the WAV file the audio
# output writes to, and SS_EXPLORER_LOG the file where the Explorer stand-in notes each folder.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
"$here/build.sh"
export SS_STUBS="$here/out"
export LD_PRELOAD="$here/out/libptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$here/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$here/explorer:$PATH"
if [ "${1:-}" = "--radio" ]; then
    shift
    socat pty,raw,echo=0,link=/dev/ttyUSB_CIV,mode=666 EXEC:"mono $here/out/IcomRadio.exe" &
    radio=$!
    trap 'kill $radio 2>/dev/null || true' EXIT
    for _ in $(seq 50); do [ -e /dev/ttyUSB_CIV ] && break; sleep 0.1; done
fi
"$@"
