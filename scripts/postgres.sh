# Brings up a local PostgreSQL server on 127.0.0.1 when none answers there (installing Debian's postgresql
# when it is absent). Source it: it defines PGPORT, pg_connection NAME and create_db NAME.
PGPORT=${PGPORT:-5433}
PGDATA_DIR=${PGDATA_DIR:-/var/tmp/briraria-daemon-pg}
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql fonts-dejavu-core >/dev/null
fi
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
# The server refuses to run as root: run it as the postgres user then.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if ! "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p "$PGPORT"; then
  if [ ! -f "$PGDATA_DIR/PG_VERSION" ]; then
    mkdir -p "$PGDATA_DIR"
    [ "$(id -u)" = 0 ] && chown postgres "$PGDATA_DIR"
    as_pg "$PG_BIN/initdb" -D "$PGDATA_DIR" -U postgres --auth=trust -E UTF8 >/dev/null
  fi
  as_pg "$PG_BIN/pg_ctl" -D "$PGDATA_DIR" -l "$PGDATA_DIR/server.log" -o "-h 127.0.0.1 -p $PGPORT -k /tmp -c max_connections=300" -w start >/dev/null
fi
pg_connection() { echo "Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=$1"; }
create_db() { "$PG_BIN/psql" -q -h 127.0.0.1 -p "$PGPORT" -U postgres -d postgres -c "CREATE DATABASE \"$1\"" 2>/dev/null || true; }
