#!/bin/bash
# The test command: installs what is missing (setup.sh), builds the program and its tests, and
# runs the tests with xunit's console runner on the 32-bit Mono runtime.
set -e
cd "$(dirname "$0")"
./setup.sh
dotnet build tests/AutonomicMgr.Tests.csproj -v q
export MONO_IOMAP=all MONO_CONFIG=/opt/mono32/config
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe"
/opt/mono32/usr/bin/mono-sgen "$runner" tests/bin/Debug/net48/AutonomicMgr.Tests.dll "$@"
