#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:$PORT (8080): makes the SQLite database from the schema and
# stubs/sample.sql when it is missing, then runs the SMTP replacement (mail lands in the Maildir
# $MAIL_DIR), fastcgi-mono-server4 on $PORT+1 and nginx in front of it, until stopped.
# Usage: ./start.sh [site folder, default src]; runtime files go to run/ beside the site folder.
set -e
root=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${1:-$root/src}" && pwd)
port=${PORT:-8080}
run=$(dirname "$site")/run
mail=${MAIL_DIR:-$(dirname "$site")/mail}
mkdir -p "$run/logs" "$mail/cur" "$mail/new" "$mail/tmp"
[ -f "$site/App_Data/WA.db" ] || cat "$site/App_Data/schema.sql" "$root/stubs/sample.sql" | sqlite3 "$site/App_Data/WA.db"

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/logs/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/client_body; fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy; uwsgi_temp_path $run/uwsgi; scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            fastcgi_pass 127.0.0.1:$((port + 1));
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null' EXIT
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:${SMTP_PORT:-2525}" -c aiosmtpd.handlers.Mailbox "$mail" &
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -p "$run" -c "$run/nginx.conf" &
echo "Site: http://127.0.0.1:$port/Account/Login.aspx?UserID=2 then /Project/BackProject.aspx?ProjectID=1"
wait -n
