#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: a throwaway PostgreSQL cluster, and Debian's
# chromium installed when missing (the WhatsApp tests drive it).
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/pg.sh

if [ ! -x /usr/bin/chromium ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null
fi

PG_TMP=$(mktemp -d /tmp/wacrm-pg.XXXXXX)
chmod 755 "$PG_TMP"
trap 'pg_stop; rm -rf "$PG_TMP"' EXIT
pg_start "$PG_TMP/data"

unset ANTHROPIC_API_KEY  # the tests never reach the real Claude
export WACRM_TEST_PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres"
dotnet test tests/WaCrm.Api.Tests "$@"
