#!/usr/bin/env bash
# Starts the game in the stand-in player (its arguments go to the player, e.g. --mobile).
# Uses a server stand-in already listening on 443, else starts one here and stops it when the player ends.
set -e
cd "$(dirname "$0")"
grep -q 'api.game-server.example' /etc/hosts || echo '127.0.0.1 api.studio.example api.game-server.example' >> /etc/hosts
DATA=stubs/Server/data
listening() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
dotnet build stubs/Player -nologo -v q --tl:off >/tmp/island-build.log || { cat /tmp/island-build.log; exit 1; }
if ! listening; then
  dotnet build stubs/Server -nologo -v q --tl:off >/tmp/island-build.log || { cat /tmp/island-build.log; exit 1; }
  dotnet stubs/Server/bin/Debug/net10.0/Server.dll --data "$DATA" </dev/null &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
  for _ in $(seq 150); do [ -f "$DATA/server.pem" ] && listening && break; sleep 0.2; done
fi
SSL_CERT_FILE="$PWD/$DATA/server.pem" dotnet stubs/Player/bin/Debug/net10.0/Player.dll "$@"
