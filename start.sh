#!/usr/bin/env bash
# The README's start command: builds the program and the native stand-ins, then runs it under Mono with
# the stand-ins in place (stubs/env.sh), under Xvfb when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build MiroRia.csproj -v q -nologo
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/MiroRia.exe "$@"; fi
exec mono bin/Debug/net48/MiroRia.exe "$@"
