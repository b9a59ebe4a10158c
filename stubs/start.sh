#!/usr/bin/env bash
# Starts SunQuest (or, with "vrserver" as first argument, the SteamVR + ALVR stand-in) under Mono,
# with the stand-ins of stubs/bin first on PATH and every stand-in's state in $SUNQUEST_STANDIN
# (default: state/ at the root of the project). Builds first when the programs are missing.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
export SUNQUEST_STANDIN="${SUNQUEST_STANDIN:-$root/state}"
mkdir -p "$SUNQUEST_STANDIN"
export LOCALAPPDATA="${LOCALAPPDATA:-$SUNQUEST_STANDIN/LocalAppData}"
export XDG_VIDEOS_DIR="${XDG_VIDEOS_DIR:-$SUNQUEST_STANDIN/Videos}"
export MONO_IOMAP=all PATH="$root/stubs/bin:$PATH"
exe="$root/src/bin/Release/SunQuest.exe"
if [ "${1:-}" = vrserver ]; then
    shift
    exe="$root/stubs/vrserver/bin/Release/vrserver.exe"
    [ -e "$exe" ] || dotnet build "$root/stubs/vrserver" -c Release -nologo -v q
    exec mono "$exe" "$@"
fi
[ -e "$exe" ] || dotnet build "$root/src/SunQuest.csproj" -c Release -nologo -v q
run=(env "ProgramFiles(x86)=$SUNQUEST_STANDIN/ProgramFilesX86" mono "$exe" "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
