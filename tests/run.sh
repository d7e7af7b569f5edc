#!/usr/bin/env bash
# Starts the test servers (tests/sshd.sh), builds SmarTTY and its tests, then runs every test with xunit's console runner under Mono inside Xvfb.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
"$top/tests/sshd.sh"
dotnet build "$top/tests/SmarTTY.Tests/SmarTTY.Tests.csproj" -c Release -v q -clp:NoSummary
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
cd "$top/tests/SmarTTY.Tests/bin/Release/net48"
xvfb-run -a mono "$runner" SmarTTY.Tests.dll -parallel none "$@"
