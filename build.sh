#!/usr/bin/env bash
# Builds the Windows stand-in, the Core, the App and the tests; `./build.sh test` also runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LayoutKeeper.sln -c Release -v:q -nologo
for out in LayoutKeeper.Core/bin/Release/net48 LayoutKeeper.App/bin/Release/net48 tests/LayoutKeeper.Tests/bin/Release/net48; do
  [ -d "$out" ] && bash stubs/build.sh "$out"
done
if [ "${1:-}" = test ]; then
  runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48
  LD_LIBRARY_PATH=$PWD/tests/LayoutKeeper.Tests/bin/Release/net48 mono "$runner/xunit.console.exe" tests/LayoutKeeper.Tests/bin/Release/net48/LayoutKeeper.Tests.dll -noshadow
fi
