#!/usr/bin/env bash
# Gets the service's database ready and writes its connection file:
#   db/setup.sh FOLDER   (RWS_FRESH=1 drops and reloads the database; RWS_SQL_PORT, default 1433)
# Starts PostgreSQL 15, creates the role and the database rwscheduler and loads RWScheduler.sql
# into it where it is new, starts the SQL Server stand-in (stubs/SqlServer) on it, and writes
# RWSCC.txt, the stand-in's connection string, into FOLDER, beside the program that reads it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
port=${RWS_SQL_PORT:-1433}
standin="$top/stubs/SqlServer/bin/Release/net10.0"

pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
psql_admin() { su postgres -c "psql -q -tA -c \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'rws'")" = 1 ] || psql_admin "CREATE ROLE rws LOGIN PASSWORD 'rws'"

# A stand-in left from an earlier run holds connections to the database: stop it first.
if [ -f "$standin/standin.pid" ]; then kill "$(cat "$standin/standin.pid")" 2>/dev/null || true; sleep 1; fi
[ "${RWS_FRESH:-0}" = 1 ] && psql_admin "DROP DATABASE IF EXISTS rwscheduler"
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'rwscheduler'")" != 1 ]; then
  psql_admin "CREATE DATABASE rwscheduler OWNER rws"
  psql_admin "ALTER DATABASE rwscheduler SET search_path = dbo, public"
  PGPASSWORD=rws psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U rws rwscheduler -f "$here/RWScheduler.sql"
fi

dotnet build "$top/stubs/SqlServer/SqlServer.csproj" -c Release -v q -nologo
setsid dotnet "$standin/SqlServer.dll" --port "$port" \
  --postgres "Host=127.0.0.1;Username=rws;Password=rws;Database=rwscheduler" > "$standin/standin.log" 2>&1 < /dev/null &
echo $! > "$standin/standin.pid"
for _ in $(seq 60); do grep -q listening "$standin/standin.log" && break; sleep 0.5; done
grep -q listening "$standin/standin.log" || { cat "$standin/standin.log"; exit 1; }

mkdir -p "$1"
printf 'Data Source=127.0.0.1,%s;Initial Catalog=rwscheduler;User ID=rws;Password=rws;' "$port" > "$1/RWSCC.txt"
