#!/usr/bin/env bash
# Builds the program, the vMix stand-in and the tests, then runs the tests under Mono and Xvfb
# against a throw-away data folder, and ends with a line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build stubs/vMix64 -nologo -v q || exit 1
dotnet build tests/Schedulr.Tests -nologo -v q || exit 1
export XDG_CONFIG_HOME="$(mktemp -d)" MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out="$(mktemp)"
xvfb-run -a mono "$runner" tests/Schedulr.Tests/bin/Debug/net48/Schedulr.Tests.dll -parallel none -noappdomain "$@" 2>&1 | tee "$out"
status=${PIPESTATUS[0]}
totals="$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$out" | tail -1)"
read -r total errors failed <<<"$(echo "$totals" | grep -o '[0-9]*' | tr '\n' ' ')"
echo "$(( ${total:-0} - ${errors:-0} - ${failed:-0} )) passed, $(( ${errors:-0} + ${failed:-0} )) failed"
[ -n "$totals" ] && exit "$status" || exit 1
