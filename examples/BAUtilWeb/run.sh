#!/bin/sh
# Serves the example on http://127.0.0.1:PORT/: ASP.NET under fastcgi-mono-server4 (on PORT+1),
# behind nginx, both on 127.0.0.1. Build first (dotnet build BackEnd.sln); Ctrl+C stops both.
# Usage: run.sh [PORT]
set -e
APP=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-8080}
FPORT=$((PORT + 1))
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<EOF
worker_processes 1;
error_log $RUN/error.log;
pid $RUN/nginx.pid;
events { worker_connections 64; }
http {
  access_log $RUN/access.log;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi;
  scgi_temp_path $RUN/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $APP;
    location / {
      index Default.aspx;
      fastcgi_pass 127.0.0.1:$FPORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
EOF
fastcgi-mono-server4 /applications=/:"$APP" /socket=tcp:127.0.0.1:$FPORT > "$RUN/fastcgi.log" 2>&1 &
FCGI=$!
trap 'kill $FCGI 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
echo "BAUtilWeb on http://127.0.0.1:$PORT/ (logs in $RUN)"
nginx -p "$RUN" -c "$RUN/nginx.conf" -g 'daemon off;'
