#!/usr/bin/env bash
# Builds and runs every test against a fresh PostgreSQL database on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/postgres.sh
db="daemon_test_$(date +%s)"
create_db "$db"
export DAEMON_TEST_CONNECTION="$(pg_connection "$db")"
dotnet test Briraria.Platform.Daemon.sln "$@"
