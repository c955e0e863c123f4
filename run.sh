#!/bin/bash
# The start command: ./run.sh <subcommand> [path]. Runs the built AutonomicMgr.exe on the 32-bit
# Mono runtime, with ProgramData, LOCALAPPDATA, SystemRoot and Mono's registry store in run/
# unless the caller set them, and makes the data folder that Windows' installer would make and
# the stand-in Windows folder: Sysnative holds the tools of stubs/windows, SleepStudy and winevt/Logs
# (with an empty System log), and System32 is Sysnative.
here="$(cd "$(dirname "$0")" && pwd)"
export ProgramData="${ProgramData:-$here/run/ProgramData}"
export LOCALAPPDATA="${LOCALAPPDATA:-$here/run/LocalAppData}"
export SystemRoot="${SystemRoot:-$here/run/Windows}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$here/run/registry}"
export MONO_IOMAP=all MONO_CONFIG=/opt/mono32/config
data="$(sed -n 's/.*MyProgramDataFolder = .*%ProgramData%\\\(.*\)");/\1/p' "$here/src/Constants.cs" | tr '\\' /)"
mkdir -p "$ProgramData/$data" "$LOCALAPPDATA" "$MONO_REGISTRY_PATH" "$SystemRoot/Sysnative/winevt/Logs" "$SystemRoot/Sysnative/SleepStudy"
for tool in tracerpt.exe wpr.exe; do ln -sfn "$here/stubs/windows/$tool" "$SystemRoot/Sysnative/$tool"; done
[ -e "$SystemRoot/System32" ] || ln -s Sysnative "$SystemRoot/System32"
[ -e "$SystemRoot/Sysnative/winevt/Logs/System.evtx" ] || echo "<Events/>" > "$SystemRoot/Sysnative/winevt/Logs/System.evtx"
[ -f "$here/bin/Debug/net48/AutonomicMgr.exe" ] || dotnet build "$here/AutonomicMgr.csproj" -v q >&2
exec /opt/mono32/usr/bin/mono-sgen "$here/bin/Debug/net48/AutonomicMgr.exe" "$@"
