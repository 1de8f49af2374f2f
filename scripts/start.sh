#!/bin/bash
# Builds and starts the program on this machine: the services (scripts/services.sh), then
# fastcgi-mono-server4 serving Platform.Sync behind nginx on http://127.0.0.1:8080/.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${PLATFORMSYNC_RUN:-/tmp/platformsync-run}
cd "$ROOT"
dotnet build PlatformSync.sln
bash scripts/stop.sh
bash scripts/services.sh start
export MONO_IOMAP=all
cd Platform.Sync
nohup fastcgi-mono-server4 /applications=/:"$ROOT/Platform.Sync" /socket=tcp:127.0.0.1:9090 \
  > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
cd "$ROOT"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/Platform.Sync;
    location / {
      fastcgi_pass 127.0.0.1:9090;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf"
for i in $(seq 1 100); do (echo > /dev/tcp/127.0.0.1/9090) 2>/dev/null && break; sleep 0.3; done
echo "Platform Sync: http://127.0.0.1:8080/"
