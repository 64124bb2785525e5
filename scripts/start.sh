#!/usr/bin/env bash
# Builds the site, creates the database, starts fastcgi-mono-server4 on web/ and nginx in front of it,
# both on 127.0.0.1, and prints the address. scripts/stop.sh stops them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/Elderel.AlviZo.Data.csproj -nologo -v q
bash scripts/db.sh
mkdir -p .run
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
echo $! > .run/fastcgi.pid
sed "s#@ROOT@#$PWD#g" scripts/nginx.conf > .run/nginx.conf
nginx -c "$PWD/.run/nginx.conf"
echo "Site: http://127.0.0.1:8080/ (sign in with user 1, 2 or 3)"
