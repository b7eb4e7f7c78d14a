#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, against the SQL Server stand-in on a fresh database.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
out="$top/tests/RWSchedulerService1.Tests/bin/Debug/net48"
dotnet build "$top/RWScheduler.slnx" -v q -nologo
RWS_FRESH=1 "$top/RWSchedulerService1/db/setup.sh" "$out"
trap 'kill "$(cat "$top/stubs/SqlServer/bin/Release/net10.0/standin.pid")" 2>/dev/null || true' EXIT
mkdir -p "$out/eventlog"
cd "$out"
set +e
MONO_EVENTLOG_TYPE="local:$out/eventlog" MONO_IOMAP=all mono xunit.console.exe RWSchedulerService1.Tests.dll -noshadow | tee "$out/xunit.log"
rc=${PIPESTATUS[0]}
# The summary in the plain form: N passed, N failed.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$out/xunit.log" |
  { read -r total errors failed skipped && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
exit $rc
