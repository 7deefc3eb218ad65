# Sourced by test.sh and start.sh: a PostgreSQL 15 cluster of our own on a free port.
# pg_start DIR starts it (initdb runs as user postgres, trust auth on loopback) and sets PG_PORT;
# pg_stop stops it by the postmaster's process id.
PG_BIN=/usr/lib/postgresql/15/bin

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }

pg_start() {
  PG_DIR=$1
  mkdir -p "$PG_DIR"
  chown postgres "$PG_DIR"
  if [ ! -f "$PG_DIR/PG_VERSION" ]; then
    su postgres -s /bin/sh -c "$PG_BIN/initdb -D '$PG_DIR' -U postgres --auth=trust -E UTF8 >/dev/null"
  fi
  PG_PORT=$(free_port)
  su postgres -s /bin/sh -c "$PG_BIN/pg_ctl -D '$PG_DIR' -l '$PG_DIR/server.log' -w -o '-p $PG_PORT -k $PG_DIR -c listen_addresses=127.0.0.1' start >/dev/null"
  PG_PID=$(head -1 "$PG_DIR/postmaster.pid")
}

pg_stop() {
  if [ -n "${PG_PID:-}" ]; then
    kill "$PG_PID" 2>/dev/null || true
    while kill -0 "$PG_PID" 2>/dev/null; do sleep 0.2; done
  fi
}
