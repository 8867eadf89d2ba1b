#!/usr/bin/env bash
# Stand-in for the boxes' cloud platform (a sign-in service and a server that commands
# gateway boxes, which cannot be had here): stops the one started by start.sh PORT.
# Usage: bash stubs/Platform/stop.sh PORT
set -u
PORT="${1:?usage: stop.sh PORT}"
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PIDFILE="$DIR/platform-$PORT.pid"
[ -f "$PIDFILE" ] || { echo "platform: no pid file for port $PORT" >&2; exit 0; }
PID="$(cat "$PIDFILE")"
if kill "$PID" 2>/dev/null; then
    for _ in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
    kill -0 "$PID" 2>/dev/null && kill -9 "$PID" 2>/dev/null
fi
rm -f "$PIDFILE"
