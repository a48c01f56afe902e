#!/usr/bin/env bash
# Starts the game's servers' stand-in (stubs/Backend: REST + Nakama on loopback), then the game (Player/),
# and stops the servers when the game ends. Arguments go to the game; commands are read from standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Backend/Backend.csproj -v q -nologo > /dev/null
dotnet build Player/Player.csproj -v q -nologo > /dev/null
log="${TMPDIR:-/tmp}/game-backend.log"
dotnet run --no-build --project stubs/Backend > "$log" 2>&1 &
backend=$!
trap 'kill $backend 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null && break
  sleep 0.1
done
dotnet run --no-build --project Player -- "$@"
