#!/usr/bin/env bash
# Builds SunQuest, its stand-ins and the tests, then runs every test under Mono and Xvfb with the
# stand-ins of stubs/ and a fresh state folder; ends with the line "N passed, N failed".
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
for p in "$root"/stubs/*/*.csproj; do [ -e "$p" ] && dotnet build "$p" -c Release -nologo -v q; done
dotnet build "$root/tests/SunQuest.Tests.csproj" -c Release -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
tmp=$(mktemp -d)
mkdir -p "$tmp/home"
set +e
# ProgramFiles(x86) is set past xvfb-run: its shell drops a name that holds parentheses.
env HOME="$tmp/home" SUNQUEST_STANDIN="$tmp/state" LOCALAPPDATA="$tmp/LocalAppData" \
    XDG_VIDEOS_DIR="$tmp/Videos" MONO_IOMAP=all PATH="$root/stubs/bin:$PATH" \
    xvfb-run -a env "ProgramFiles(x86)=$tmp/ProgramFilesX86" mono "$runner" "$root/tests/bin/Release/SunQuest.Tests.dll" -noshadow -xml "$tmp/results.xml"
code=$?
set -e
total=$(grep -o 'total="[0-9]*"' "$tmp/results.xml" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$tmp/results.xml" | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' "$tmp/results.xml" | head -1 | tr -dc 0-9)
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, ${failed:-0} failed"
rm -rf "$tmp"
exit $code
