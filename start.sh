#!/bin/sh
# Starts SwiftTune under Xvfb with the stand-ins of stubs/ in place (see README.md).
# Usage: ./start.sh [start page 0-7]   Builds first when needed; loads stubs/sample-machine.txt
# on the first start into a state folder of its own ($SWIFTTUNE_STATE, default ~/.swifttune).
cd "$(dirname "$0")"
export SWIFTTUNE_STATE="${SWIFTTUNE_STATE:-$HOME/.swifttune}"
export MONO_REGISTRY_PATH="$SWIFTTUNE_STATE/registry"
export PATH="$PWD/stubs/bin:$PATH"
[ -f bin/Debug/net48/SwiftTune.exe ] || dotnet build SwiftTune.csproj -nologo -v q || exit 1
if [ ! -d "$MONO_REGISTRY_PATH" ]; then
  mkdir -p "$SWIFTTUNE_STATE" && mono stubs/tools/out/WinTools.exe load-sample stubs/sample-machine.txt || exit 1
fi
if [ -n "$DISPLAY" ]; then exec mono bin/Debug/net48/SwiftTune.exe "$@"; fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/SwiftTune.exe "$@"
