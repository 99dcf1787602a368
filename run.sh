#!/usr/bin/env bash
# Starts the program under Mono (under Xvfb when there is no display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/PelvaNix.csproj -c Release -nologo -v q
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1600x1000x24" mono src/bin/Release/net48/PelvaNix.exe "$@"
fi
exec mono src/bin/Release/net48/PelvaNix.exe "$@"
