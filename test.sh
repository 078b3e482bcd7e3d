#!/usr/bin/env bash
# Builds the solution and runs every test against a throwaway local PostgreSQL server,
# which it starts first and stops (and deletes) at the end.
set -euo pipefail
cd "$(dirname "$0")"

pg_bin=${QUAVARIX_PG_BIN:-$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)}
[ -x "$pg_bin/initdb" ] || { echo "PostgreSQL server not found (set QUAVARIX_PG_BIN)" >&2; exit 1; }
port=${QUAVARIX_TEST_PG_PORT:-55432}
work=$(mktemp -d /tmp/quavarix-pg.XXXXXX)
as_pg=()
if [ "$(id -u)" = 0 ]; then chown postgres "$work"; as_pg=(runuser -u postgres --); fi

stop_pg() {
  "${as_pg[@]}" "$pg_bin/pg_ctl" -D "$work/data" -m immediate stop >/dev/null 2>&1 || true
  rm -rf "$work"
}
trap stop_pg EXIT

"${as_pg[@]}" "$pg_bin/initdb" -D "$work/data" -U postgres --auth=trust -E UTF8 >/dev/null
"${as_pg[@]}" "$pg_bin/pg_ctl" -D "$work/data" -l "$work/server.log" -w \
  -o "-p $port -k $work -c listen_addresses=127.0.0.1" start >/dev/null

export QUAVARIX_PG_BIN=$pg_bin
export QUAVARIX_TEST_PG="Host=127.0.0.1;Port=$port;Username=postgres"

dotnet build QuavaRix.sln -v q -nologo -clp:ErrorsOnly
dotnet test tests/QuavaRix.Tests/QuavaRix.Tests.csproj --no-build -v q --nologo "$@"
