#!/bin/bash
# Stand-in for the store's SQL Server: starts PostgreSQL 15 (own data dir, 127.0.0.1:54329, as user postgres),
# (re)creates the ERP database ERPLOJA owned by the login blocox/blocox123, loads erp.sql and dados.sql,
# builds and starts the TDS front end (127.0.0.1, port BLOCOX_SQL_PORT, default 14330). Safe to run again.
set -euo pipefail

AQUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PGDIR="${BLOCOX_PG_DIR:-/var/tmp/blocox-pg}"
PGPORT="${BLOCOX_PG_PORT:-54329}"
SQLPORT="${BLOCOX_SQL_PORT:-14330}"
PGBIN="${BLOCOX_PG_BIN:-/usr/lib/postgresql/15/bin}"
BANCO=ERPLOJA
export BLOCOX_PG_PORT="$PGPORT" BLOCOX_SQL_PORT="$SQLPORT"

comopg() {
    if [ "$(id -u)" = 0 ]; then (cd / && runuser -u postgres -- "$@"); else (cd / && "$@"); fi
}
psql_pg() { PGOPTIONS="-c client_min_messages=warning" comopg psql -X -q -v ON_ERROR_STOP=1 -h "$PGDIR" -p "$PGPORT" -U postgres "$@"; }

# PostgreSQL
mkdir -p "$PGDIR"
[ "$(id -u)" = 0 ] && chown postgres:postgres "$PGDIR"
chmod 700 "$PGDIR"
if [ ! -s "$PGDIR/data/PG_VERSION" ]; then
    comopg "$PGBIN/initdb" -D "$PGDIR/data" -U postgres -E UTF8 --locale=C.UTF-8 \
        --auth-local=peer --auth-host=scram-sha-256 >"$PGDIR/initdb.log"
fi
# A postmaster.pid left by a stopped machine may name a live process that is not this server
PGPID="$(head -1 "$PGDIR/data/postmaster.pid" 2>/dev/null || true)"
if ! tr '\0' ' ' 2>/dev/null <"/proc/${PGPID:-0}/cmdline" | grep -q -- "-D $PGDIR/data"; then
    rm -f "$PGDIR/data/postmaster.pid"
    comopg "$PGBIN/pg_ctl" -D "$PGDIR/data" -l "$PGDIR/postgres.log" -w -t 60 \
        -o "-p $PGPORT -c listen_addresses=127.0.0.1 -c unix_socket_directories=$PGDIR" start >/dev/null
fi

# The front end is stopped while the database is recreated
if [ -f "$PGDIR/tds.pid" ]; then
    PID="$(cat "$PGDIR/tds.pid")"
    if grep -q ServidorSql "/proc/$PID/cmdline" 2>/dev/null; then
        kill "$PID"
        for _ in $(seq 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$PGDIR/tds.pid"
fi

# Login and database
psql_pg -d postgres <<SQL
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'blocox') THEN CREATE ROLE blocox LOGIN PASSWORD 'blocox123';
  ELSE ALTER ROLE blocox LOGIN PASSWORD 'blocox123'; END IF;
END \$\$;
DROP DATABASE IF EXISTS "$BANCO" WITH (FORCE);
CREATE DATABASE "$BANCO" OWNER blocox ENCODING 'UTF8' TEMPLATE template0;
SQL
for f in erp.sql dados.sql; do
    [ -f "$AQUI/$f" ] || { echo "stubs/sqlserver/$f não encontrado" >&2; exit 1; }
done
SEFAZ="127.0.0.1:${BLOCOX_SEFAZ_PORT:-18080}"
{ echo "SET ROLE blocox;"; cat "$AQUI/erp.sql"; echo; cat "$AQUI/dados.sql"; echo
  echo "UPDATE dbo.lx_config_blocox SET url_envio = replace(url_envio, '127.0.0.1:18080', '$SEFAZ'), url_consulta = replace(url_consulta, '127.0.0.1:18080', '$SEFAZ');"
} | psql_pg -d "$BANCO" >/dev/null

# TDS front end
dotnet build -c Release -nologo -v q "$AQUI/ServidorSql.csproj" >"$PGDIR/tds-build.log" 2>&1 \
    || { cat "$PGDIR/tds-build.log" >&2; exit 1; }
nohup dotnet "$AQUI/bin/Release/net10.0/ServidorSql.dll" >>"$PGDIR/tds.log" 2>&1 </dev/null &
echo $! >"$PGDIR/tds.pid"
for _ in $(seq 300); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$SQLPORT") 2>/dev/null; then
        echo "SQL Server stand-in: 127.0.0.1,$SQLPORT database $BANCO login blocox/blocox123 (log $PGDIR/tds.log)"
        exit 0
    fi
    kill -0 "$(cat "$PGDIR/tds.pid")" 2>/dev/null || break
    sleep 0.2
done
echo "the TDS front end did not start; see $PGDIR/tds.log" >&2
tail -20 "$PGDIR/tds.log" >&2
exit 1
