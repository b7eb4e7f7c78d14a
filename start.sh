#!/usr/bin/env bash
# Starts RWScheduler as a service under Mono's mono-service, which stands in for the Windows
# service control manager, with its database and the SQL Server stand-in.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
bin="$top/RWSchedulerService1/src/RWSchedulerService1/bin/Debug/net48"
dotnet build "$top/RWScheduler.slnx" -v q -nologo
"$top/RWSchedulerService1/db/setup.sh" "$bin"

# Application.ExecutablePath is the running mono-service.exe, and RWSCC.txt is looked for beside it.
cp /usr/lib/mono/4.5/mono-service.exe "$bin/"
mkdir -p "$bin/eventlog"
cd "$bin"
MONO_EVENTLOG_TYPE="local:$bin/eventlog" MONO_IOMAP=all \
  setsid mono mono-service.exe -l:"$bin/RWScheduler.lock" -d:"$bin" RWSchedulerService1.exe < /dev/null > "$bin/service.log" 2>&1 &
for _ in $(seq 20); do [ -s "$bin/RWScheduler.lock" ] && break; sleep 0.5; done
echo "RWScheduler runs with pid $(cat "$bin/RWScheduler.lock"); its event log is in $bin/eventlog"
