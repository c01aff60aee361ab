#!/usr/bin/env bash
# Builds, starts the update server's stand-in on stubs/patch at 127.0.0.1, lays out a demo client
# (demo/client: the L2 stand-in as system/L2.exe, the updater in its root, as it ships) and starts
# the updater there under Mono against the stand-in. The stand-in stops when the updater closes.
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8642}
dotnet build -nologo -v q
mkdir -p demo/client/system
cp stubs/L2/bin/Debug/net48/L2.exe demo/client/system/L2.exe
cp src/bin/Debug/net48/*.dll src/bin/Debug/net48/Quaravio.Updater.exe src/bin/Debug/net48/Quaravio.Updater.exe.config demo/client/
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe stubs/patch "$port" 1.0.0 &
server=$!
trap 'kill $server' EXIT
PELRENO_URL=http://127.0.0.1:$port mono demo/client/Quaravio.Updater.exe
