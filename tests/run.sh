#!/usr/bin/env bash
# Builds the program and its tests and runs them all under Mono: an X display (a fresh Xvfb when
# none is set), the platform stand-in on https://localhost:18443, registry kept in a scratch folder.
# Prints "N passed, N failed" last. Usage: bash tests/run.sh
set -e
cd "$(dirname "$0")/.."
PORT=18443
dotnet build tests/Tests.csproj -nologo -v q
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
    XVFB=$!
    export DISPLAY=:99
    sleep 1
fi
bash stubs/Platform/stop.sh $PORT 2>/dev/null
bash stubs/Platform/start.sh $PORT >/dev/null
export MONO_REGISTRY_PATH="$(mktemp -d)"
set +e
(cd tests/bin/Debug/net48 && MONO_IOMAP=all mono xunit.console.exe Tests.dll -noappdomain -parallel none) </dev/null | tee /tmp/opcda-tests.log
bash stubs/Platform/stop.sh $PORT
[ -n "$XVFB" ] && kill $XVFB
rm -rf "$MONO_REGISTRY_PATH"
summary=$(grep -E "^=== TEST EXECUTION SUMMARY ===" -A 3 /tmp/opcda-tests.log | grep -E "Total: [0-9]+" | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$total" ]; then total=0; errors=1; failed=1; skipped=0; fi
failed=$((failed + errors))
passed=$((total - failed - skipped))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
