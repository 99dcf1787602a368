#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests with xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/PelvaNix.Tests/PelvaNix.Tests.csproj -c Release -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" tests/PelvaNix.Tests/bin/Release/net48/PelvaNix.Tests.dll -parallel none -noshadow "$@"
fi
exec mono "$runner" tests/PelvaNix.Tests/bin/Release/net48/PelvaNix.Tests.dll -parallel none -noshadow "$@"
