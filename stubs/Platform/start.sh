#!/usr/bin/env bash
# Stand-in for the boxes' cloud platform (a sign-in service and a server that commands
# gateway boxes, which cannot be had here): builds it if needed, makes and trusts a
# localhost certificate once, starts it in the background on https://localhost:PORT,
# waits until it answers and prints its pid as the last line.
# Usage: bash stubs/Platform/start.sh PORT
set -euo pipefail
PORT="${1:?usage: start.sh PORT}"
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
cd "$DIR"
LOG="$DIR/platform-$PORT.log"
PIDFILE="$DIR/platform-$PORT.pid"

# 1. Build when there is no build yet or a source is newer than it.
DLL="$DIR/bin/out/Platform.dll"
if [ ! -f "$DLL" ] || [ -n "$(find Program.cs Platform.csproj data.json -newer "$DLL" 2>/dev/null)" ]; then
    if ! dotnet build -c Release -o "$DIR/bin/out" -nologo -v q "$DIR/Platform.csproj" >"$DIR/build.log" 2>&1; then
        cat "$DIR/build.log" >&2
        echo "platform: build failed" >&2
        exit 1
    fi
    touch "$DLL"
fi

# 2. A certificate for localhost, made once; a subject of its own, as Mono's store files certificates by subject.
if [ ! -f .cert/c.pem ] || [ ! -f .cert/k.pem ]; then
    mkdir -p .cert
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=platform stand-in $(date +%s%N)" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1" \
        -keyout .cert/k.pem -out .cert/c.pem >/dev/null 2>&1
    rm -f .cert/synced
fi

# 3. Mono trusts it (once per certificate).
if command -v cert-sync >/dev/null 2>&1 && [ ! -f .cert/synced ]; then
    if cert-sync --user .cert/c.pem >.cert/cert-sync.out 2>&1; then touch .cert/synced; fi
fi

# 4. Start in the background, detached from this script.
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
    echo "platform: already running on port $PORT with pid $(cat "$PIDFILE")" >&2
    exit 1
fi
rm -f "$PIDFILE"
setsid nohup dotnet "$DLL" --urls "https://localhost:$PORT" \
    --Kestrel:Certificates:Default:Path="$DIR/.cert/c.pem" \
    --Kestrel:Certificates:Default:KeyPath="$DIR/.cert/k.pem" \
    >"$LOG" 2>&1 </dev/null &
PID=$!

# 5. Wait until it answers.
for _ in $(seq 1 60); do
    if curl -sk --max-time 2 -X POST "https://localhost:$PORT/origin-api/oauth/token/login" \
        -H 'Content-Type: application/json' -d '{}' 2>/dev/null | grep -q '"success"'; then
        echo "$PID" >"$PIDFILE"
        echo "$PID"
        exit 0
    fi
    if ! kill -0 "$PID" 2>/dev/null; then break; fi
    sleep 0.5
done
echo "platform: did not answer on port $PORT; see $LOG" >&2
kill "$PID" 2>/dev/null || true
exit 1
