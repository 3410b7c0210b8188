#!/usr/bin/env bash
# Builds AspisGuard, its tests and the stand-ins, then runs every test under Mono and Xvfb.
# HOME, XDG_DATA_HOME, XDG_CONFIG_HOME and TMPDIR point at a fresh scratch folder; the X authority
# file sits outside TMPDIR, which the cleaner tests empty. TZ is not UTC, so local and UTC times differ.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/AspisGuard.Tests/AspisGuard.Tests.csproj -nologo -v q
gcc -shared -fPIC -O2 -o stubs/libshell32.so stubs/shell32.c
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
scratch="$PWD/.scratch/test"
rm -rf "$scratch" && mkdir -p "$scratch/tmp" "$scratch/data" "$scratch/config"
export HOME="$scratch" XDG_DATA_HOME="$scratch/data" XDG_CONFIG_HOME="$scratch/config" TMPDIR="$scratch/tmp" TZ=Asia/Kolkata
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
xvfb-run -a -f "$scratch/Xauthority" mono "$runner" tests/AspisGuard.Tests/bin/Debug/net48/AspisGuard.Tests.dll -noappdomain -parallel none
