#!/usr/bin/env bash
# The README's start command: builds the program and the native stand-ins, then runs it under Mono with
# stubs/ on PATH and LD_LIBRARY_PATH, under Xvfb when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -o stubs/lib/libuser32.so stubs/native.c
gcc -shared -fPIC -O2 -o stubs/lib/libwintrust.so stubs/native.c
dotnet build MiroRia.csproj -v q -nologo
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/MiroRia.exe "$@"; fi
exec mono bin/Debug/net48/MiroRia.exe "$@"
