#!/bin/bash
# Starts the program as it expects to run: built, from its output folder, with Mono's
# backslash-tolerant file access, on a display (Xvfb when there is none).
set -e
cd "$(dirname "$0")/.."
dotnet build Voltaic.csproj -nologo -v q >/dev/null
cd build
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" mono Voltaic.exe "$@"
fi
exec mono Voltaic.exe "$@"
