#!/usr/bin/env bash
# Starts the farm server and Azurite in the background, then the phone (stubs/Device) in the foreground; both stop when the phone quits.
set -euo pipefail
cd "$(dirname "$0")/../.."
if [ ! -x .tools/node_modules/.bin/azurite-blob ]; then
    npm install --prefix .tools azurite@3.37.0 --no-audit --no-fund
fi
dotnet build ZalveRia.sln -nologo -v q
pids="$(mktemp)"
trap 'stubs/FarmServer/stop.sh "$pids"' EXIT
stubs/FarmServer/start.sh "$pids"
EVNOTOR_SERVER_URL=http://127.0.0.1:5080/ dotnet stubs/Device/bin/Debug/net10.0/Device.dll
