#!/usr/bin/env bash
# Builds and tests against a throwaway PostgreSQL server on 127.0.0.1, then runs the example.
set -euo pipefail
cd "$(dirname "$0")"

bin() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1; }
if [ -z "$(bin)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pg=$(bin)

# The server refuses to run as root, so as root it runs as the postgres user.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
data=$(mktemp -d)
[ "$(id -u)" != 0 ] || chown postgres "$data"
trap 'as_pg "$pg/pg_ctl" -D "$data/db" -m fast stop >/dev/null 2>&1 || true; rm -rf "$data"' EXIT

port=${ELLADEX_TEST_PORT:-54329}
as_pg "$pg/initdb" -D "$data/db" -U postgres -A trust >/dev/null
as_pg "$pg/pg_ctl" -D "$data/db" -l "$data/log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k $data" start >/dev/null || { cat "$data/log"; exit 1; }

export ELLADEX_CONNECTION_STRING="Host=127.0.0.1;Port=$port;Username=postgres;Database=postgres"
dotnet test tests
dotnet run --project example
