#!/usr/bin/env bash
# Starts PostgreSQL on 127.0.0.1:55432 (data in .run/pgdata, as user postgres) when it is not running,
# then creates the database "spares" afresh from db/schema.sql and db/seed.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
export PGHOST=127.0.0.1 PGPORT=55432 PGUSER=postgres
PATH="$PATH:$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)"
if ! pg_isready -q; then
  mkdir -p .run
  if [ ! -f .run/pgdata/PG_VERSION ]; then
    rm -rf .run/pgdata && mkdir -p .run/pgdata && chown postgres .run/pgdata
    runuser -u postgres -- initdb -D "$PWD/.run/pgdata" -A trust -U postgres -E UTF8 --locale=C.UTF-8 > /dev/null
  fi
  chown postgres .run
  runuser -u postgres -- pg_ctl -D "$PWD/.run/pgdata" -o "-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1" -l "$PWD/.run/pg.log" -w start > /dev/null
fi
PGOPTIONS=--client-min-messages=warning psql -q -c "DROP DATABASE IF EXISTS spares WITH (FORCE)" -c "CREATE DATABASE spares" postgres
psql -q -v ON_ERROR_STOP=1 -f db/schema.sql -f db/seed.sql spares
