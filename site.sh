#!/bin/sh
# Starts or stops the site: fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
# Ports: DATASHEET_PORT (default 8080) for nginx, DATASHEET_FASTCGI_PORT (default 9000) for mono.
set -e
cd "$(dirname "$0")"
top=$(pwd)
run="$top/.run"
port=${DATASHEET_PORT:-8080}
fastcgi=${DATASHEET_FASTCGI_PORT:-9000}

case "$1" in
start)
    mkdir -p "$run"
    cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
    access_log off;
    client_body_temp_path $run;
    server {
        listen 127.0.0.1:$port;
        root $top/src/UI;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi;
        }
    }
}
CONF
    # the trace of the server's calls goes to .run/trace.log, new at each start
    : > "$run/trace.log"
    MONO_TRACE_LISTENER="$run/trace.log" fastcgi-mono-server4 /applications=/:"$top/src/UI" /socket=tcp:127.0.0.1:$fastcgi > "$run/mono.log" 2>&1 &
    echo $! > "$run/mono.pid"
    nginx -c "$run/nginx.conf"
    # the first request compiles the page
    for i in $(seq 60); do
        curl -sf -o /dev/null "http://127.0.0.1:$port/Pages/datasheet.aspx?id=1" && break
        sleep 1
    done
    echo "http://127.0.0.1:$port/Pages/datasheet.aspx?id=1"
    ;;
stop)
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    [ -f "$run/mono.pid" ] && kill "$(cat "$run/mono.pid")" 2>/dev/null || true
    rm -f "$run/nginx.pid" "$run/mono.pid"
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
