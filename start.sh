#!/bin/sh
# Starts the launcher under Mono with the stand-ins in stubs/: builds what it needs, puts the
# victory.exe stand-in beside Foxhound.exe (also as victory-diag.exe, the diagnostics build's
# name) and runs Foxhound.exe with the arguments given.
set -e
top=$(cd "$(dirname "$0")" && pwd)
make -s -C "$top/stubs/windows"
dotnet build -nologo -v q "$top/src"
dotnet build -nologo -v q "$top/stubs/victory"
out="$top/src/bin/Debug/net48"
cp "$top/stubs/victory/bin/Debug/net48/victory.exe" "$out/victory.exe"
cp "$top/stubs/victory/bin/Debug/net48/victory.exe" "$out/victory-diag.exe"
export LD_PRELOAD="$top/stubs/windows/build/libkernel32.so"
export LD_LIBRARY_PATH="$top/stubs/windows/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$top/stubs/windows/registry}"
export PATH="$top/stubs/windows:$PATH"
exec mono "$out/Foxhound.exe" "$@"
