#!/bin/sh
# Builds the program and the tests, runs the tests under Xvfb and prints "N passed, N failed".
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -c Release -v q -nologo || exit 1
PKG=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
rm -f results.xml
SDL_AUDIODRIVER=dummy xvfb-run -a -s "-screen 0 1024x768x24 -noreset" \
  mono --debug "$PKG/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/bin/Release/net48/Tests.dll -nologo -xml results.xml "$@"; rc=$?
get() { grep -o "<assembly [^>]*" results.xml 2>/dev/null | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*" | awk '{s+=$1} END {print s+0}'; }
passed=$(get passed); failed=$(( $(get failed) + $(get errors) ))
echo "$passed passed, $failed failed, $(get skipped) skipped"
# The runner now and then dies at exit (a native thread outliving its library) after writing
# every result: the results decide.
[ "$rc" -ne 0 ] && [ "$passed" -gt 0 ] && [ "$failed" -eq 0 ] && echo "(runner exit code $rc after all results were written)" && rc=0
exit $rc
