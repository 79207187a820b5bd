#!/usr/bin/env bash
# Starts the daemon host on 127.0.0.1 with the example module, against a local PostgreSQL database "daemon".
# Arguments go to the program, e.g. --urls http://127.0.0.1:5081 --DaemonHost:InstanceName=second
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/postgres.sh
create_db daemon
dotnet build examples/Briraria.Platform.Daemon.Example -v q -nologo
export ConnectionStrings__Daemon="$(pg_connection daemon)"
exec dotnet run --no-build --project src -- --urls http://127.0.0.1:5080 \
  --DaemonModules:0="$PWD"/examples/Briraria.Platform.Daemon.Example/bin/Debug/net10.0/Briraria.Platform.Daemon.Example.dll "$@"
