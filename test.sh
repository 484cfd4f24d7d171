#!/usr/bin/env bash
# Builds and runs the tests; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests -v q -nologo || exit 1
mono ~/.nuget/packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe tests/bin/Debug/net48/ImageCloudService.Tests.dll --noresult --inprocess | tee /tmp/nunit.out
status=${PIPESTATUS[0]}
sed -nE 's/.*Test Count: [0-9]+, Passed: ([0-9]+), Failed: ([0-9]+).*/\1 passed, \2 failed/p' /tmp/nunit.out | head -1
exit $status
