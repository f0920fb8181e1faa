#!/usr/bin/env bash
# The README's test command: installs what a fresh Debian machine lacks, builds the native stand-ins, then
# builds the program and runs its tests under Mono and Xvfb with the stand-ins in place (stubs/env.sh).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v cabextract >/dev/null \
   || ! command -v wimlib-imagex >/dev/null || ! command -v gcc >/dev/null || ! command -v python3 >/dev/null || ! command -v gcab >/dev/null \
   || ! fc-list 2>/dev/null | grep Symbola >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth cabextract wimtools gcc python3 gcab fonts-symbola
fi
. stubs/env.sh
xvfb-run -a dotnet test tests/MiroRia.Tests
