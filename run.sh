#!/usr/bin/env bash
# MyInventory's one script: installs what the program needs, builds it, and tests or starts it.
#   ./run.sh test          install, build, start an in-memory CouchDB (pouchdb-server) and run the tests
#   ./run.sh start [args]  install, build, start pouchdb-server (data kept in ./data) and the program
#   ./run.sh grid PORT FIRST LAST PASSWORD [...]   start the grid stand-in (stubs/GridServer)
set -euo pipefail
cd "$(dirname "$0")"
top=$(pwd)

install() {
    local need=()
    for p in mono-complete libgtk2.0-cil-dev libnini-cil-dev libgdiplus xvfb xauth; do
        dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
    done
    command -v npm >/dev/null || need+=(nodejs npm)
    if [ ${#need[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
    fi
    [ -x node_modules/.bin/pouchdb-server ] || npm install --no-audit --no-fund --silent
}

build() {
    dotnet build MyInventory.slnx -c Release -v q -nologo
}

couchdb() { # $1: folder it runs in (it writes its log there), then pouchdb-server's storage options
    mkdir -p "$1"
    (cd "$1" && shift && exec "$top/node_modules/.bin/pouchdb-server" --port 5984 "$@" >pouchdb.log 2>&1) &
    couch_pid=$!
    trap 'kill $couch_pid 2>/dev/null || true' EXIT
    for _ in $(seq 60); do
        curl -sf http://localhost:5984/ >/dev/null && return 0
        sleep 1
    done
    echo "pouchdb-server did not start, see $1/pouchdb.log" >&2
    return 1
}

case "${1:-}" in
    test)
        install; build
        couchdb "$(mktemp -d)" --in-memory
        xvfb-run -a dotnet test tests/MyInventory.Tests/MyInventory.Tests.csproj -c Release --no-build -nologo
        ;;
    start)
        shift; install; build
        couchdb "$top/data" --dir "$top/data"
        cd src/bin/Release && mono MyInventory.exe "$@"
        ;;
    grid)
        shift; install; build
        mono stubs/GridServer/bin/Release/net48/GridServer.exe "$@"
        ;;
    *)
        echo "usage: ./run.sh test | start [args] | grid PORT FIRST LAST PASSWORD [...]" >&2; exit 2 ;;
esac
