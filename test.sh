#!/bin/sh
# Builds the program and the tests, runs the tests under Xvfb and prints "N passed, N failed".
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -c Release -v q -nologo || exit 1
PKG=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
SDL_AUDIODRIVER=dummy xvfb-run -a -s "-screen 0 1024x768x24 -noreset" \
  mono --debug "$PKG/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/bin/Release/net48/Tests.dll -nologo -xml results.xml "$@"; rc=$?
get() { grep -o "<assembly [^>]*" results.xml | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*" | awk '{s+=$1} END {print s+0}'; }
echo "$(get passed) passed, $(( $(get failed) + $(get errors) )) failed, $(get skipped) skipped"
exit $rc
