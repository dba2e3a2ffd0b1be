#!/usr/bin/env bash
# The Publisher Service's two commands (see README.md):
#   ./run.sh test   installs what is missing, builds, hosts the service with its database and mail sink, runs the tests
#   ./run.sh start  the same services for use; the service stays up at the printed URL
# IIS is replaced by nginx + fastcgi-mono-server4, SQL Server by MariaDB, the mail server by aiosmtpd.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
HTTP_PORT="${HTTP_PORT:-8080}" FCGI_PORT="${FCGI_PORT:-9001}" DB_PORT=13306 SMTP_PORT=2525   # DB and mail ports are named by src/*.xml and web.config

install() {
    local missing=()
    command -v mono >/dev/null && command -v mcs >/dev/null || missing+=(mono-complete)
    command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
    command -v nginx >/dev/null || missing+=(nginx-light)
    command -v mariadbd >/dev/null || missing+=(mariadb-server)
    /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || missing+=(python3-aiosmtpd)
    command -v curl >/dev/null || missing+=(curl)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
    fi
}

build() {
    dotnet build "$ROOT/Renlerio.Publisher.slnx" -c Release -v q -nologo
}

# start_services RUN_DIR: MariaDB with the schema, the mail sink, and the site under fastcgi-mono-server4 behind nginx.
start_services() {
    RUN="$1"; SITE="$RUN/site"
    mkdir -p "$RUN/Maildir/tmp" "$RUN/Maildir/new" "$RUN/Maildir/cur" "$RUN/Configurator/renlerio/bin" "$SITE/bin" "$SITE/App_Data"
    cp "$ROOT/src/Publish.svc" "$ROOT/src/web.config" "$SITE/"
    cp -r "$ROOT"/src/bin/Release/net48/* "$SITE/bin/"
    cp "$ROOT/src/TargetSites.xml" "$ROOT/stubs/StandInAccounts.xml" "$SITE/App_Data/"
    [ -f "$RUN/Configurator/renlerio/web.config" ] || printf '<?xml version="1.0"?>\n<configuration>\n  <Renlerio>\n    <mscrmIntegratorSettings />\n  </Renlerio>\n</configuration>\n' > "$RUN/Configurator/renlerio/web.config"

    if [ ! -d "$RUN/db" ]; then
        mariadb-install-db --user=root --datadir="$RUN/db" --auth-root-authentication-method=socket --skip-test-db > "$RUN/db-install.log" 2>&1
    fi
    mariadbd --user=root --datadir="$RUN/db" --socket="$RUN/mysql.sock" --pid-file="$RUN/mysql.pid" --port=$DB_PORT --bind-address=127.0.0.1 > "$RUN/mariadb.log" 2>&1 &
    for _ in $(seq 60); do [ -S "$RUN/mysql.sock" ] && mariadb -S "$RUN/mysql.sock" -u root -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
    mariadb -S "$RUN/mysql.sock" -u root < "$ROOT/src/Schema.sql"

    /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Mailbox "$RUN/Maildir" > "$RUN/smtp.log" 2>&1 &
    echo $! > "$RUN/smtp.pid"

    serve "$SITE" "" $HTTP_PORT $FCGI_PORT
}

# serve SITE SUFFIX HTTP_PORT FCGI_PORT: SITE under its own fastcgi-mono-server4 behind its own nginx (pid files
# fastcgi$SUFFIX.pid, nginx$SUFFIX.pid); sets URL once the service answers.
serve() {
    local site="$1" sfx="$2"
    fastcgi-mono-server4 /applications=/:"$site/" /socket=tcp:127.0.0.1:$4 /logfile="$RUN/fastcgi$sfx.log" > "$RUN/fastcgi$sfx.out" 2>&1 &
    echo $! > "$RUN/fastcgi$sfx.pid"
    cat > "$RUN/nginx$sfx.conf" <<CONF
pid $RUN/nginx$sfx.pid;
error_log $RUN/nginx-error$sfx.log;
events {}
http {
    access_log off;
    client_max_body_size 200m;
    client_body_temp_path $RUN/nginx-body$sfx;
    server {
        listen 127.0.0.1:$3;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$4;
            fastcgi_read_timeout 600s;
        }
    }
}
CONF
    nginx -c "$RUN/nginx$sfx.conf" -p "$RUN"
    URL="http://127.0.0.1:$3/Publish.svc"
    for _ in $(seq 120); do curl -s -o /dev/null "$URL" && break; sleep 1; done
}

stop_services() {
    RUN="$1"
    for p in nginx nginx-strict fastcgi fastcgi-strict smtp mysql; do [ -f "$RUN/$p.pid" ] && kill "$(cat "$RUN/$p.pid")" 2>/dev/null || true; done
    pkill -f "fastcgi-mono-server4.exe.*$RUN" 2>/dev/null || true
    sleep 2
}

case "${1:-}" in
    test)
        install; build
        RUN="$ROOT/.run/test"; rm -rf "$RUN"
        trap 'stop_services "$RUN"' EXIT
        start_services "$RUN"
        MAIN_URL="$URL"
        # The same site with AllowAnonymousAccess off and CustomerImprovement on: rewriting a served web.config restarts the app.
        cp -r "$SITE" "$RUN/site-strict"
        sed -i -e 's/"AllowAnonymousAccess" value="true"/"AllowAnonymousAccess" value="false"/' \
            -e 's/"CustomerImprovement" value="false"/"CustomerImprovement" value="true"/' "$RUN/site-strict/web.config"
        serve "$RUN/site-strict" -strict $((HTTP_PORT + 1)) $((FCGI_PORT + 1))
        PUBLISHER_URL="$MAIN_URL" PUBLISHER_STRICT_URL="$URL" PUBLISHER_SITE="$SITE" PUBLISHER_MAILDIR="$RUN/Maildir" \
            mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            "$ROOT/tests/Renlerio.Services.Publisher.Tests/bin/Release/net48/Renlerio.Services.Publisher.Tests.dll" -noshadow
        ;;
    start)
        install; build
        RUN="$ROOT/.run/start"
        stop_services "$RUN"
        start_services "$RUN"
        echo "Publisher Service: $URL  (site root $SITE, mail in $RUN/Maildir; stop: ./run.sh stop)"
        ;;
    stop)
        stop_services "$ROOT/.run/start"
        ;;
    *)
        echo "usage: $0 test|start|stop" >&2; exit 2
        ;;
esac
