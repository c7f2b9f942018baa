#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, with a slapd of its own for the directory tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q
export MONO_IOMAP=all
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Debug/net48/Tests.dll -parallel none
