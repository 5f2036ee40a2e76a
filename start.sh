#!/bin/bash
# Starts both web applications on 127.0.0.1:PORT (default 8080): the main app at /, WinAuth at /WinAuth,
# served by Mono's fastcgi-mono-server4 behind nginx, with the sample vault (seeded into the data folder when empty).
#   bash start.sh [PORT]          build, then serve in the foreground until Ctrl-C
# Environment: SKIP_BUILD=1 serves the last build; RUN_DIR (default run/PORT) holds nginx's files;
# VAULT_DATA_PATH (default run/vaultdata) is the vault stand-in's data folder.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-8080}
FCGI_PORT=$((PORT + 1000))
RUN=${RUN_DIR:-$ROOT/run/$PORT}
export VAULT_DATA_PATH=${VAULT_DATA_PATH:-$ROOT/run/vaultdata}
export MONO_IOMAP=all
if [ "$SKIP_BUILD" != 1 ]; then
    dotnet build "$ROOT/Backend.sln" -nologo -v q
fi
mkdir -p "$RUN/tmp" "$RUN/empty" "$VAULT_DATA_PATH"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;  pid $RUN/nginx.pid;  error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx-access.log;
  client_max_body_size 100m;
  client_body_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp; proxy_temp_path $RUN/tmp; uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  server {
    listen 127.0.0.1:$PORT;
    root $RUN/empty;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
fastcgi-mono-server4 --applications=/:"$ROOT/src/EPDMWebLink",/WinAuth:"$ROOT/src/WinAuth" \
    --socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
FCGI_PID=$!
nginx -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf" -g 'daemon off;' &
NGINX_PID=$!
trap 'kill $NGINX_PID $FCGI_PID 2>/dev/null; wait 2>/dev/null' EXIT INT TERM
echo "Serving http://127.0.0.1:$PORT/ (WinAuth at /WinAuth); vault data in $VAULT_DATA_PATH"
wait $FCGI_PID
