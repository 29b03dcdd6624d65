#!/usr/bin/env bash
# Builds everything and runs the tests against a listening server stand-in, or one started here on fresh data.
set -e
cd "$(dirname "$0")"
grep -q 'api.game-server.example' /etc/hosts || echo '127.0.0.1 api.studio.example api.game-server.example' >> /etc/hosts
listening() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
dotnet build Game.slnx -nologo -v q --tl:off -clp:ErrorsOnly
export SERVER_DATA="${SERVER_DATA:-$PWD/stubs/Server/data}"
if ! listening; then
  SERVER_DATA=$(mktemp -d)
  dotnet stubs/Server/bin/Debug/net10.0/Server.dll --data "$SERVER_DATA" </dev/null >"$SERVER_DATA/console.log" &
  server=$!
  trap 'kill $server 2>/dev/null; rm -rf "$SERVER_DATA"' EXIT
  for _ in $(seq 150); do [ -f "$SERVER_DATA/server.pem" ] && listening && break; sleep 0.2; done
fi
SSL_CERT_FILE="$SERVER_DATA/server.pem" dotnet test tests --no-build -nologo --tl:off
