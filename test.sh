#!/usr/bin/env bash
# Installs and starts PostgreSQL where needed, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

if [ -z "$(ls /usr/lib/postgresql/*/bin/postgres 2>/dev/null)" ] || ! command -v pg_restore >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
if ! pg_isready -q; then
    # A server killed without a shutdown leaves its pid file, and after a restart another process may hold that pid.
    pid_file="/var/lib/postgresql/$version/main/postmaster.pid"
    [ ! -f "$pid_file" ] || [ "$(ps -o comm= -p "$(head -n 1 "$pid_file")")" = postgres ] || rm "$pid_file"
    pg_ctlcluster "$version" main start
fi
runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"

dotnet build example
dotnet test tests/TrackIt.Deployment.Tests
