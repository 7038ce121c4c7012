#!/usr/bin/env bash
# Starts what the SqlServer stand-in needs and the stand-in itself: PostgreSQL (Debian's cluster
# 15 main), a role and a database "export", the databases of databases.sql loaded afresh, and the
# stand-in on 127.0.0.1:1433 unless something listens there already. Run as root.
set -euo pipefail
cd "$(dirname "$0")"

pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
su postgres -c "psql -q" <<'SQL'
select 'create role export login password ''export''' where not exists (select from pg_roles where rolname = 'export') \gexec
select 'create database export owner export' where not exists (select from pg_database where datname = 'export') \gexec
SQL
PGPASSWORD=export PGOPTIONS='-c client_min_messages=warning' psql -h 127.0.0.1 -U export -d export -q -v ON_ERROR_STOP=1 -f databases.sql

listening() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! listening; then
    # built apart, so that a build of the solution does not overwrite it while it runs
    out="${TMPDIR:-/tmp}/sqlserver-stand-in"
    dotnet build SqlServer.csproj -v q -nologo -o "$out"
    nohup dotnet "$out/SqlServer.dll" "Host=127.0.0.1;Username=export;Password=export;Database=export" > "$out.log" 2>&1 &
    for _ in $(seq 50); do listening && break; sleep 0.2; done
    listening || { cat "$out.log"; exit 1; }
fi
echo "SqlServer stand-in listening on 127.0.0.1:1433"
