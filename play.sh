#!/usr/bin/env bash
# Starts the game's servers' stand-in (stubs/Backend: REST + Nakama on loopback) unless one already answers, then
# the game (Player/), and stops the servers it started when the game ends. Arguments go to the game (e.g.
# -profile NAME for a second client, or the game server's -server -port N -serverId X); commands are read from
# standard input.
set -euo pipefail
cd "$(dirname "$0")"
answers() { (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null; }
dotnet build stubs/Backend/Backend.csproj -v q -nologo > /dev/null
dotnet build Player/Player.csproj -v q -nologo > /dev/null
if ! answers; then
  log="${TMPDIR:-/tmp}/game-backend.log"
  dotnet run --no-build --project stubs/Backend > "$log" 2>&1 &
  backend=$!
  trap 'kill $backend 2>/dev/null || true' EXIT
  for _ in $(seq 1 100); do
    answers && break
    sleep 0.1
  done
fi
dotnet run --no-build --project Player -- "$@"
