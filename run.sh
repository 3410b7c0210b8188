#!/usr/bin/env bash
# Builds AspisGuard and the stand-ins in stubs/, then starts AspisGuard.exe under Mono with stubs/
# first on PATH and LD_LIBRARY_PATH (under xvfb-run when no display is set).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/UI/AspisGuard.csproj -nologo -v q
gcc -shared -fPIC -O2 -o stubs/libshell32.so stubs/shell32.c
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exe=src/UI/bin/Debug/net48/AspisGuard.exe
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$exe"; else exec mono "$exe"; fi
