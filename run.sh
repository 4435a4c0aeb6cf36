#!/bin/bash
# Builds RhythmAssist and runs it under Mono with the stand-ins from stubs/: ./run.sh [arguments]
set -e
cd "$(dirname "$0")"
out=bin/Debug/net48
dotnet build -nologo -v quiet RhythmAssist.csproj >&2
for name in user32 shell32 kernel32; do
    cc -shared -fPIC -O2 -o "$out/lib$name.so" stubs/win32.c
done
install -m 755 stubs/RhythmAssistEngine "$out/RhythmAssistEngine.exe"
export LD_LIBRARY_PATH="$PWD/$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/RhythmAssist.exe" "$@"
fi
exec mono "$out/RhythmAssist.exe" "$@"
