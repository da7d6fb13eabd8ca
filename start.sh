#!/usr/bin/env bash
# Starts MediaIntegration.API with its stand-ins: ./start.sh [extra.sql ...]
# Builds the API and the stand-ins, starts the SQL Server stand-in (pelrodex.sql, then the extra .sql files) and the
# Solrovan stand-in, waits until both listen, then runs the API on http://127.0.0.1:$API_PORT. When the API stops, the
# stand-ins are stopped too. Ports: SQLSERVER_STANDIN_PORT (14330), SOLROVAN_STANDIN_PORT (5081), API_PORT (5080).
# Settings in the environment (e.g. ConnectionStrings__Pelrodex) take precedence over appsettings.json.
set -euo pipefail

ROOT="$(cd "$(dirname "$0")" && pwd)"
SQLSERVER_STANDIN_PORT="${SQLSERVER_STANDIN_PORT:-14330}"
SOLROVAN_STANDIN_PORT="${SOLROVAN_STANDIN_PORT:-5081}"
API_PORT="${API_PORT:-5080}"
RUN_DIR="${RUN_DIR:-$ROOT/.run}"
ARTIFACTS="$RUN_DIR/build"

SQL_FILES=("$ROOT/MediaIntegration.Infrastructure/sql/pelrodex.sql")
for sql_file in "$@"; do
    SQL_FILES+=("$(realpath "$sql_file")")
done

export ConnectionStrings__Pelrodex="${ConnectionStrings__Pelrodex:-Server=127.0.0.1,$SQLSERVER_STANDIN_PORT;Database=pelrodex;User Id=sa;Password=standin;Encrypt=False}"
export SolrovanRestApiServiceOptions__BaseAddress="${SolrovanRestApiServiceOptions__BaseAddress:-http://127.0.0.1:$SOLROVAN_STANDIN_PORT/}"

# Builds a project into $ARTIFACTS and prints the path of its dll.
build() {
    local name
    name="$(basename "$1" .csproj)"
    dotnet build "$ROOT/$1" --artifacts-path "$ARTIFACTS" -nologo > "$RUN_DIR/build.log" 2>&1 || { cat "$RUN_DIR/build.log" >&2; return 1; }
    echo "$ARTIFACTS/bin/$name/debug/$name.dll"
}

mkdir -p "$RUN_DIR"
SQLSERVER_DLL="$(build stubs/SqlServer/SqlServer.csproj)"
SOLROVAN_DLL="$(build stubs/Solrovan/Solrovan.csproj)"
API_DLL="$(build MediaIntegration.API/MediaIntegration.API.csproj)"

PIDS=()
cleanup() {
    # The API first, then the stand-ins it uses.
    for ((i = ${#PIDS[@]} - 1; i >= 0; i--)); do
        kill "${PIDS[i]}" 2>/dev/null && wait "${PIDS[i]}" 2>/dev/null || true
    done
}
trap cleanup EXIT
trap 'exit 130' INT TERM

# Waits until something listens on 127.0.0.1:$1, or fails if the process $2 ends first.
wait_for_port() {
    for _ in $(seq 1 600); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then
            return 0
        fi
        kill -0 "$2" 2>/dev/null || { echo "start.sh: $3 stopped before it listened on port $1" >&2; return 1; }
        sleep 0.1
    done
    echo "start.sh: $3 does not listen on port $1" >&2
    return 1
}

# The stand-ins run in .run/, where whatever they keep on disk stays out of the source tree.
(cd "$RUN_DIR" && exec dotnet "$SQLSERVER_DLL" --port "$SQLSERVER_STANDIN_PORT" "${SQL_FILES[@]}") &
PIDS+=($!)
wait_for_port "$SQLSERVER_STANDIN_PORT" "${PIDS[-1]}" "the SQL Server stand-in"

(cd "$RUN_DIR" && exec dotnet "$SOLROVAN_DLL" --port "$SOLROVAN_STANDIN_PORT" --connection "$ConnectionStrings__Pelrodex") &
PIDS+=($!)
wait_for_port "$SOLROVAN_STANDIN_PORT" "${PIDS[-1]}" "the Solrovan stand-in"

# From its output folder, where Program finds nlog.config and the host finds appsettings.json.
(cd "$(dirname "$API_DLL")" && exec dotnet "$API_DLL" --urls "http://127.0.0.1:$API_PORT") &
PIDS+=($!)
wait "${PIDS[-1]}"
