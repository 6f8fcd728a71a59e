#!/usr/bin/env bash
# Starts the program under Mono and Xvfb against the stand-ins of stubs/ on this machine:
# the server stand-in on 127.0.0.1:$PORT, the game stand-in on 127.0.0.1:1239, Npcap's
# registry key (capture itself needs root and Debian's libpcap). Extra arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8790}
dotnet build stubs/game/Game.csproj -v q -nologo
dotnet build stubs/server/Server.csproj -v q -nologo
mkdir -p /etc/mono/registry/LocalMachine/software/npcap
settings="${XDG_DATA_HOME:-$HOME/.local/share}/ZalneZo/.zalnezo"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  echo "{\"endpoint\": \"http://127.0.0.1:$PORT\"}" > "$settings"
fi
mono stubs/server/bin/Debug/net48/server-standin.exe --port "$PORT" --sync stubs/server/sync.json ${UPDATE:+--update "$UPDATE"} &
server=$!
mono stubs/game/bin/Debug/net48/game-standin.exe --sync stubs/server/sync.json &
game=$!
trap 'kill $server $game 2>/dev/null' EXIT
export PRIVIREX_UPDATE_FEED="http://127.0.0.1:$PORT/update.json"
if [ -n "${DISPLAY:-}" ]; then
  mono src/bin/Debug/net48/privirex.exe "$@"
else
  xvfb-run -a mono src/bin/Debug/net48/privirex.exe "$@"
fi
# An update restarts the program as a new process: the stand-ins stay while it runs.
while pgrep -f src/bin/Debug/net48/privirex.exe > /dev/null; do sleep 1; done
