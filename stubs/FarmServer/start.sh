#!/usr/bin/env bash
# Stand-in for the farm server: starts Azurite (blob) and the built FarmServer in the background on 127.0.0.1.
# Usage: start.sh [pid-file]   env: FARM_URL (http://127.0.0.1:5080), BLOB_PORT (10000), AZURITE_BIN, FARMSERVER_DLL
# Writes "azurite <pid> <data dir>" and "farmserver <pid>" lines to the pid file (or prints them); stop.sh <pid-file> stops both.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
farm_url="${FARM_URL:-http://127.0.0.1:5080}"
blob_port="${BLOB_PORT:-10000}"
azurite="${AZURITE_BIN:-$root/.tools/node_modules/.bin/azurite-blob}"
dll="${FARMSERVER_DLL:-$(ls -t "$here"/bin/*/net10.0/FarmServer.dll 2>/dev/null | head -n 1)}"
[ -x "$azurite" ] || { echo "azurite-blob not found at $azurite (npm install --prefix .tools azurite@3.37.0)" >&2; exit 1; }
[ -f "$dll" ] || { echo "FarmServer.dll not found; build stubs/FarmServer first" >&2; exit 1; }
up() { [ "$(curl -s -o /dev/null -w '%{http_code}' "$1" || true)" != "000" ]; }
blob_probe="http://127.0.0.1:$blob_port/devstoreaccount1?comp=list"
if up "$blob_probe" || up "$farm_url/"; then echo "port $blob_port or $farm_url is already in use" >&2; exit 1; fi
data="$(mktemp -d "${TMPDIR:-/tmp}/farm-azurite.XXXXXX")"

"$azurite" --blobHost 127.0.0.1 --blobPort "$blob_port" --location "$data" --skipApiVersionCheck --loose >"$data/azurite.log" 2>&1 &
azurite_pid=$!
AZURITE_BLOB_URL="http://127.0.0.1:$blob_port/devstoreaccount1" dotnet "$dll" --urls "$farm_url" >"$data/farmserver.log" 2>&1 &
farm_pid=$!
pids="azurite $azurite_pid $data
farmserver $farm_pid"
if [ -n "${1:-}" ]; then echo "$pids" >"$1"; else echo "$pids"; fi

for _ in $(seq 1 120); do
    kill -0 "$azurite_pid" 2>/dev/null && kill -0 "$farm_pid" 2>/dev/null || break
    if up "$blob_probe" && up "$farm_url/"; then
        echo "Azurite on 127.0.0.1:$blob_port and FarmServer on $farm_url are up (logs in $data)" >&2
        exit 0
    fi
    sleep 0.5
done
echo "start failed; see $data/azurite.log and $data/farmserver.log" >&2
kill "$azurite_pid" "$farm_pid" 2>/dev/null || true
exit 1
