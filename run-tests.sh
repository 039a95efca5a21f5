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

# The web stand-in (stubs/web) for the https hosts; Mono reaches it through https_proxy.
web=$(mktemp -d)
WEB_STUB_DIR="$web" stubs/web/start.sh >"$web/log" 2>&1 &
webpid=$!
# A real sshd on 127.0.0.1 for the ssh_exec tests (stubs/ssh/sshd.sh).
eval "$(stubs/ssh/sshd.sh start)"
trap 'kill "$webpid" 2>/dev/null; stubs/ssh/sshd.sh stop' EXIT
for _ in $(seq 100); do [ -s "$web/port" ] && break; sleep 0.1; done
[ -s "$web/port" ] || { cat "$web/log"; exit 1; }
export https_proxy="http://127.0.0.1:$(cat "$web/port")" no_proxy=127.0.0.1,localhost

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
xvfb-run -a mono "$runner" tests/BelteVio.Tests/bin/Debug/net48/BelteVio.Tests.dll -noshadow "$@" | tee "$XDG_CONFIG_HOME/xunit.txt"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$XDG_CONFIG_HOME/xunit.txt" |
    awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit "$status"
