#!/usr/bin/env bash
# Starts the program: the QI server stand-in, fastcgi-mono-server4 with the site, and nginx in front.
# The site answers on http://127.0.0.1:$PORT/ (8080); Ctrl-C stops all three.
# Settings (environment): PORT, QI_PORT (8081), FASTCGI_PORT (9000), SITE (the site folder,
# 002_FenrivoWebForms), QI_DATA (the QI server's data file, beside its program). Build first: dotnet build.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${SITE:-$root/002_FenrivoWebForms}" && pwd)
port=${PORT:-8080}
qi_port=${QI_PORT:-8081}
fastcgi_port=${FASTCGI_PORT:-9000}
qi_server=$root/stubs/QIServer/bin/QIServer.exe
qi_data=${QI_DATA:-$root/stubs/QIServer/bin/data.json}
[ -f "$site/bin/Fenrivo.WebForms.dll" ] && [ -f "$qi_server" ] || { echo "Build first: dotnet build" >&2; exit 1; }

# WebForms.config's Server points at the QI server stand-in on this machine.
sed -i "s#<Server>http://127\.0\.0\.1:[0-9]*/#<Server>http://127.0.0.1:$qi_port/#" "$site/WebForms.config"

run=$(mktemp -d)
chmod 755 "$run"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fastcgi_port;
    }
  }
}
CONF

pids=()
stop() {
  trap - INT TERM EXIT
  kill "${pids[@]}" 2>/dev/null || true
  wait 2>/dev/null || true
  rm -rf "$run"
}
trap stop INT TERM EXIT

mono "$qi_server" "$qi_port" "$qi_data" &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fastcgi_port" &
pids+=($!)
nginx -c "$run/nginx.conf" -g 'daemon off;' &
pids+=($!)
echo "Fenrivo WebForms on http://127.0.0.1:$port/ (QI server stand-in on $qi_port); Ctrl-C stops."
wait
