#!/usr/bin/env bash
# Starts the service on 127.0.0.1: fastcgi-mono-server4 runs the web root src/ODSWS,
# nginx serves it over HTTP. Usage: ./start.sh [port]  (default 8080, or $ODSWS_PORT).
# Builds when the assembly is missing, makes the storage from the schema when it is absent,
# and stops both servers when it is stopped.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
root="$top/src/ODSWS"
port=${1:-${ODSWS_PORT:-8080}}
fcgi_port=$((port + 1))

[ -f "$root/bin/ODSWS.dll" ] || dotnet build "$top/src/ODSWS.csproj" -nologo -v q
[ -f "$root/Storage/Storage.mdb" ] || sqlite3 "$root/Storage/Storage.mdb" < "$root/Storage/Storage.sql"

run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
	access_log $run/access.log;
	client_body_temp_path $run/body;
	fastcgi_temp_path $run/fastcgi;
	proxy_temp_path $run/proxy;
	uwsgi_temp_path $run/uwsgi;
	scgi_temp_path $run/scgi;
	server {
		listen 127.0.0.1:$port;
		root $root;
		location / {
			return 404;
		}
		location ~ \.asmx(/|\$) {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:$fcgi_port;
		}
	}
}
CONF

pids=()
stop() {
	kill "${pids[@]}" 2>/dev/null || true
	wait 2>/dev/null || true
	rm -rf "$run"
}
trap stop EXIT
trap 'exit 0' INT TERM

fastcgi-mono-server4 /applications=/:"$root"/ /socket=tcp:127.0.0.1:$fcgi_port &
pids+=($!)
nginx -c "$run/nginx.conf" -p "$run" &
pids+=($!)
echo "ODSWS serving http://127.0.0.1:$port/ServiceMain.asmx"
wait -n
