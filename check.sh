#!/usr/bin/env bash
# Builds src/, the stand-ins in stubs/ and tests/, then runs every test under Mono; fails when a test fails.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/install.sh
dotnet build tests
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')"
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/WarrantyObjectChecker.Tests.dll
