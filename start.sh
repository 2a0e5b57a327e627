#!/usr/bin/env bash
# Starts the stand-in update server on its sample folder and the updater behind it, through the http_proxy
# setting. The updater runs from run/, a copy of the build output (dotnet build src) that keeps its database and
# files between starts, with the ledger stand-in beside it and the iexplore stand-in on PATH.
set -eu
cd "$(dirname "$0")"
port=${PORT:-8080}
mkdir -p run
cp -r src/bin/Debug/net48/. run/
[ -e run/lanrerelKindergartenWeb.exe ] || cp -a stubs/host/lanrerelKindergartenWeb.exe run/
python3 stubs/update-server/server.py stubs/update-server/www "$port" &
server=$!
trap 'kill $server' EXIT
sleep 1
cd run
export MONO_IOMAP=all http_proxy=http://127.0.0.1:$port PATH="$PWD/../stubs/host:$PATH"
mono lanrerelKindergartenWebUpdate.exe
# The Reload button starts the updater again: keep the server while one runs.
while pgrep -f "$PWD/lanrerelKindergartenWebUpdate.exe" >/dev/null; do sleep 1; done
