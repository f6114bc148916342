#!/bin/bash
# Starts the program as it expects to run: built, from its output folder, with Mono's
# backslash-tolerant file access, on a display (Xvfb when there is none), and with the
# daldebex.example services stand-in (services.py) as its HTTP proxy. Set VOLTAIC_PROXY_USER and
# VOLTAIC_PROXY_PASSWORD to have the stand-in ask for proxy credentials.
set -e
cd "$(dirname "$0")/.."
dotnet build Voltaic.csproj -nologo -v q >/dev/null
cd build
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 ../stubs/services.py --port "$port" --feed ../stubs/appcast.xml --reports support-reports.jsonl \
    ${VOLTAIC_PROXY_USER:+--user "$VOLTAIC_PROXY_USER" --password "$VOLTAIC_PROXY_PASSWORD"} &
services=$!
trap 'kill $services 2>/dev/null' EXIT
export MONO_IOMAP=all http_proxy="http://127.0.0.1:$port"
if [ -z "$DISPLAY" ]; then
    xvfb-run -a -s "-screen 0 1024x768x24" mono Voltaic.exe "$@"
else
    mono Voltaic.exe "$@"
fi
