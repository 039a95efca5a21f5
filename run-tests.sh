#!/usr/bin/env bash
# Restores and builds both parts and the tests, then runs every test: the tray app's and the
# bridge's, under Xvfb with the stand-ins of stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
dotnet build 001_part/McpBridge.csproj -nologo -v q
dotnet build tests/BelteVio.Tests/BelteVio.Tests.csproj -nologo -v q

# The tray app keeps its .env and data under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
export XDG_CONFIG_HOME=$(mktemp -d)
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
xvfb-run -a mono "$runner" tests/BelteVio.Tests/bin/Debug/net48/BelteVio.Tests.dll -noshadow "$@" | tee "$XDG_CONFIG_HOME/xunit.txt"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$XDG_CONFIG_HOME/xunit.txt" |
    awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit "$status"
