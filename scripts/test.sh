#!/usr/bin/env bash
# Builds everything, creates a fresh database from db/ and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Spares.Tests.csproj -nologo -v q
bash scripts/db.sh
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Spares.Tests.dll "$@"
