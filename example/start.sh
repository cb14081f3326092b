#!/usr/bin/env bash
# Builds the example site and serves it on 127.0.0.1:PORT (default 8080): Mono's
# fastcgi-mono-server4 on PORT+1 behind nginx on PORT. Stop both: kill $(cat example/run/*.pid)
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-8080}
fcgi=$((port + 1))
dotnet build Example.csproj -v q -nologo
mkdir -p run
cat > run/nginx.conf <<CONF
daemon off;
pid $PWD/run/nginx.nginxpid;
error_log $PWD/run/nginx-error.log;
events { }
http {
    access_log off;
    client_body_temp_path $PWD/run/body;
    proxy_temp_path $PWD/run/proxy;
    fastcgi_temp_path $PWD/run/fastcgi;
    uwsgi_temp_path $PWD/run/uwsgi;
    scgi_temp_path $PWD/run/scgi;
    server {
        listen 127.0.0.1:$port;
        location / {
            root $PWD;
            fastcgi_pass 127.0.0.1:$fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:$fcgi > run/fastcgi.log 2>&1 &
echo $! > run/fastcgi.pid
nginx -c "$PWD/run/nginx.conf" > run/nginx.log 2>&1 &
echo $! > run/nginx.pid
for i in $(seq 1 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:$port/Default.aspx"; then
        echo "Example site on http://127.0.0.1:$port/Default.aspx"
        exit 0
    fi
    sleep 1
done
echo "The example site did not answer on port $port; see example/run/*.log" >&2
exit 1
