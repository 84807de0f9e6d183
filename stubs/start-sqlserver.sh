#!/usr/bin/env bash
# Stand-in for SQL Server. Creates (the first time) and starts a private PostgreSQL cluster
# on 127.0.0.1:$LINCE_PGPORT with the lince database, the lines of standin.sql and the schema
# in src/lince.sql, then builds and starts SqlServerFront on 127.0.0.1:1433 in front of it,
# and returns once port 1433 answers. Run again while all is up, it changes nothing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
data=${LINCE_PGDATA:-/tmp/lince-sqlserver}
pgport=${LINCE_PGPORT:-54330}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

as_postgres() {
  if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}
sql() {
  "$bin/psql" -h 127.0.0.1 -p "$pgport" -U lince -v ON_ERROR_STOP=1 -q "$@"
}

if [ ! -s "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  [ "$(id -u)" = 0 ] && chown postgres: "$data"
  as_postgres "$bin/initdb" -D "$data" -U lince --auth=trust -E UTF8 --locale=C >/dev/null
  printf "listen_addresses = '127.0.0.1'\nport = %s\nunix_socket_directories = ''\n" "$pgport" \
    | as_postgres tee -a "$data/postgresql.conf" >/dev/null
fi
if ! as_postgres "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w start >/dev/null
fi

if [ -z "$(sql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'lince'")" ]; then
  sql -d postgres -c "CREATE DATABASE lince"
  sql -d lince -f "$here/standin.sql" -f "$root/src/lince.sql"
fi

if ! "$bin/pg_isready" -q -h 127.0.0.1 -p 1433; then
  dotnet build "$here/SqlServerFront.csproj" -nologo -v q >/dev/null
  setsid nohup mono "$here/bin/Debug/net48/SqlServerFront.exe" 1433 "$pgport" \
    >"$here/bin/front.log" 2>&1 </dev/null &
  for _ in $(seq 60); do
    "$bin/pg_isready" -q -h 127.0.0.1 -p 1433 && break
    sleep 0.5
  done
fi
"$bin/pg_isready" -h 127.0.0.1 -p 1433
