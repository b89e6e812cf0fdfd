#!/usr/bin/env bash
# Starts the ad server stand-in on a free loopback port, then the example app against it.
# Usage: bash example/run.sh [appId] [placement]
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo DraleRel.slnx >/dev/null
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/AdServer/bin/Debug/net10.0/AdServer.dll "http://127.0.0.1:$port/" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
placement=${2:-PLC_LOAD}
dotnet example/bin/Debug/net10.0/Example.dll "http://127.0.0.1:$port/" "${1:-app_test}" "$placement" "$placement"
