#!/usr/bin/env bash
# Starts the program with its own PostgreSQL cluster (kept in data/pg) on http://127.0.0.1:5080.
# Extra arguments go to the program, e.g. --App:Mode=Saas. Ctrl-C stops everything.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/pg.sh

trap 'pg_stop' EXIT
mkdir -p data && chmod 755 data
pg_start "$PWD/data/pg"

export ConnectionStrings__Crm="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=wacrm"
export WhatsApp__DataDir="$PWD/data/app"
dotnet run --project src -- --urls http://127.0.0.1:5080 "$@"
