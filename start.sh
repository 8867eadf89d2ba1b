#!/usr/bin/env bash
# Builds the program and starts it here: the platform stand-in on https://localhost:$PORT, then the
# program under Mono on $DISPLAY (a fresh Xvfb when none is set). Its standard input reaches the
# OPC stand-in ("write <tag> <value>"). Usage: ./start.sh   (PORT=8443 by default)
set -e
cd "$(dirname "$0")"
PORT="${PORT:-8443}"
dotnet build src/OPCDAServer.csproj -c Release -nologo -v q
OUT="src/bin/Release/net48"
bash stubs/Platform/stop.sh "$PORT" 2>/dev/null
bash stubs/Platform/start.sh "$PORT" >/dev/null
trap 'bash stubs/Platform/stop.sh "$PORT"' EXIT
# first start: point the program at the stand-in, as 配置服务器 would
[ -f "$OUT/OPC Server.ini" ] || printf '[Server]\nHost=localhost:%s\nCycle=1\nCycConfigEn=0\n[Account]\nUname=\nIsAuto=0\n' "$PORT" > "$OUT/OPC Server.ini"
if [ -z "$DISPLAY" ]; then
    Xvfb :7 -nolisten tcp >/dev/null 2>&1 &
    export DISPLAY=:7
fi
(cd "$OUT" && MONO_IOMAP=all mono "OPCDA Server.exe")
