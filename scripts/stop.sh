#!/usr/bin/env bash
# Stops what scripts/start.sh started, by process id.
cd "$(dirname "$0")/.."
[ -f .run/nginx.pid ] && kill "$(cat .run/nginx.pid)"
[ -f .run/fastcgi.pid ] && kill "$(cat .run/fastcgi.pid)"
[ -f .run/pgdata/postmaster.pid ] && kill "$(head -n 1 .run/pgdata/postmaster.pid)"
rm -f .run/fastcgi.pid
