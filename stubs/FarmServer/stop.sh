#!/usr/bin/env bash
# Stand-in for the farm server: stops what start.sh started. Usage: stop.sh <pid-file>, or stop.sh <pid> [<pid>...]
set -uo pipefail
if [ -f "${1:-}" ]; then
    pids="$(awk '{print $2}' "$1")"
    dirs="$(awk 'NF > 2 {print $3}' "$1")"
else
    pids="$*"
    dirs=""
fi
for pid in $pids; do kill "$pid" 2>/dev/null; done
for _ in $(seq 1 20); do
    alive=""
    for pid in $pids; do kill -0 "$pid" 2>/dev/null && alive="$alive $pid"; done
    [ -z "$alive" ] && break
    sleep 0.25
done
for pid in $alive; do kill -9 "$pid" 2>/dev/null; done
for dir in $dirs; do case "$dir" in */farm-azurite.*) rm -rf "$dir" ;; esac; done
[ -f "${1:-}" ] && rm -f "$1"
exit 0
