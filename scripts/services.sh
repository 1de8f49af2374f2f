#!/bin/bash
# Starts (or stops) the services the program and its tests use on this machine: PostgreSQL, the
# SQL Server stand-in (stubs/SqlServer), the Platform API stand-in (stubs/PlatformApi) and an SMTP
# server (Debian's python3-aiosmtpd) that keeps each message as a file under $RUN/mail/new/.
# Usage: scripts/services.sh start|stop   (build first: dotnet build PlatformSync.sln)
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${PLATFORMSYNC_RUN:-/tmp/platformsync-run}
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
PG_PORT=54329; TDS_PORT=14330; API_PORT=18089; SMTP_PORT=10025
INTEGRATION_KEY=local-integration-key

wait_port() {
  for i in $(seq 1 100); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.3; done
  echo "port $1 did not open" >&2; return 1
}

start() {
  mkdir -p "$RUN/pg" "$RUN/platform-data"
  chown postgres "$RUN/pg"
  if [ ! -f "$RUN/pg/data/PG_VERSION" ]; then
    su postgres -c "$PG_BIN/initdb -D $RUN/pg/data -A trust -U postgres" > "$RUN/pg-init.log"
  fi
  su postgres -c "$PG_BIN/pg_ctl -D $RUN/pg/data -o '-p $PG_PORT -k $RUN/pg -c listen_addresses=127.0.0.1' -l $RUN/pg/log -w start" > /dev/null
  nohup dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll" --port $TDS_PORT \
    --pg "Host=127.0.0.1;Port=$PG_PORT;Username=postgres" > "$RUN/sqlserver.log" 2>&1 &
  echo $! > "$RUN/sqlserver.pid"
  nohup dotnet "$ROOT/stubs/PlatformApi/bin/Debug/net10.0/PlatformApiStandIn.dll" --port $API_PORT \
    --data "$RUN/platform-data" --key $INTEGRATION_KEY > "$RUN/platformapi.log" 2>&1 &
  echo $! > "$RUN/platformapi.pid"
  # The Mailbox handler creates its Maildir; it refuses a folder that exists but is not one.
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Mailbox "$RUN/mail" \
    > "$RUN/smtp.log" 2>&1 &
  echo $! > "$RUN/smtp.pid"
  wait_port $TDS_PORT
  wait_port $API_PORT
  wait_port $SMTP_PORT
}

stop() {
  for name in sqlserver platformapi smtp; do
    [ -f "$RUN/$name.pid" ] && kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true
    rm -f "$RUN/$name.pid"
  done
  [ -d "$RUN/pg/data" ] && su postgres -c "$PG_BIN/pg_ctl -D $RUN/pg/data -m fast stop" > /dev/null 2>&1 || true
}

"$1"
