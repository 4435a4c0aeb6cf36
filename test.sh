#!/bin/bash
# Builds and runs the self-test, then the launcher itself with the engine stand-in; the last line
# reads "N passed, M failed". The settings, log and game file in bin/Debug/net48 are replaced.
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" "$0" "$@"
fi
out=bin/Debug/net48
game="节奏天国 portable.wbfs"
passed=0 failed=0
result() {
    if [ "$1" = 0 ]; then passed=$((passed + ${3:-1})); else echo "FAILED: $2"; failed=$((failed + 1)); fi
}
# Retries the command once a second for up to a minute.
retry() {
    for _ in $(seq 60); do "$@" && return 0; sleep 1; done
    return 1
}
# Starts ./run.sh in the background with the given settings (none for a first run); run.sh ends
# in exec, so $launcher is the launcher's own pid.
launch() {
    rm -f "$out"/RhythmAssist.json* "$out/RhythmAssist.log"
    [ -z "$1" ] || printf '%s' "$1" > "$out/RhythmAssist.json"
    ./run.sh & launcher=$!
}
stopped() { ! kill -0 "$launcher" 2>/dev/null; }
attached() { pid=$(grep -o '"event":"attached","pid":[0-9]*' "$out/RhythmAssist.log" 2>/dev/null | grep -o '[0-9]*$'); [ -n "$pid" ]; }

# The self-test writes launcher-tests.json, with the count of its checks, only when all passed.
rm -f "$out/launcher-tests.json"
./run.sh --self-test && [ -f "$out/launcher-tests.json" ]
result $? "self-test" "$(grep -o '"passed":[0-9]*' "$out/launcher-tests.json" 2>/dev/null | cut -d: -f2)"

launch ""
retry grep -q '"HotkeyKey":"F11","HotkeyModifiers":3' "$out/RhythmAssist.json" 2>/dev/null
result $? "first run writes the default settings"
kill "$launcher"; wait "$launcher"

# End to end: the game starts by itself, and its exit closes the launcher.
echo "Test file, not a game." > "$out/$game"
launch '{"RomPath":"'"$game"'","AutoStartGame":true,"RecordLogs":true,"CloseOnGameExit":true,"HotkeyKey":"F11","HotkeyModifiers":3,"DiagnosticSoundDelaySeconds":1.5}'
retry attached && kill "$pid"
if retry stopped; then wait "$launcher"; code=$?; else kill "$launcher"; code=timeout; fi
[ "$code" = 0 ] && grep -q '"event":"waiting_game"' "$out/RhythmAssist.log" \
    && grep -q "\"event\":\"attached\".*$game" "$out/RhythmAssist.log" && grep -q '"event":"emulator_exited"' "$out/RhythmAssist.log"
result $? "game exit closes the launcher (exit code $code)"
rm -f "$out/$game"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
