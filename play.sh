#!/usr/bin/env bash
# Starts the server stand-in and the player together; config.txt points the player at the stand-in.
# PORT picks the port (8080); DEBUGMODE=1 turns on the client's debug mode.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
dotnet build WordClient.slnx -nologo -v q >/dev/null
{ echo "WEBSERVER=http://127.0.0.1:$PORT/api/"; echo "AUDIOSERVER=http://127.0.0.1:$PORT/"; [ "${DEBUGMODE:-0}" = 1 ] && echo "DEBUGMODE=1"; } > config.txt
dotnet stubs/Server/bin/Debug/net10.0/Server.dll "$PORT" server-state.json &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; do sleep 0.2; done
dotnet player/bin/Debug/net10.0/Player.dll
