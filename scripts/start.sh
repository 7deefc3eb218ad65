#!/usr/bin/env bash
# Starts the program on http://127.0.0.1:5080 with its own PostgreSQL cluster (kept in data/pg) and
# the stand-ins for WhatsApp Web (stubs/whatsapp-web, control API on http://127.0.0.1:${WA_PORT:-7300}/control)
# and for Claude (stubs/anthropic on port ${AI_PORT:-7400}, reached through ANTHROPIC_BASE_URL).
# Extra arguments go to the program, e.g. --App:Mode=Saas. Ctrl-C stops everything.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/pg.sh

if [ ! -x /usr/bin/chromium ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null
fi

trap 'kill ${WA_PID:-} ${AI_PID:-} 2>/dev/null || true; pg_stop' EXIT
mkdir -p data && chmod 755 data
pg_start "$PWD/data/pg"

WA_PORT=${WA_PORT:-7300}
node stubs/whatsapp-web/server.js "$WA_PORT" > data/whatsapp-web.log 2>&1 &
WA_PID=$!
AI_PORT=${AI_PORT:-7400}
node stubs/anthropic/server.js "$AI_PORT" > data/anthropic.log 2>&1 &
AI_PID=$!
export ANTHROPIC_BASE_URL="http://127.0.0.1:$AI_PORT"

export ConnectionStrings__Crm="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=wacrm"
export WhatsApp__DataDir="$PWD/data/app"
export WhatsApp__WebUrl="http://127.0.0.1:$WA_PORT/"
export WhatsApp__BrowserPath="$PWD/stubs/whatsapp-web/chromium.sh"
dotnet run --project src -- --urls http://127.0.0.1:5080 "$@"
