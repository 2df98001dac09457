#!/usr/bin/env bash
# Starts the add-in as Outlook would run it here: builds, starts the server stand-in with a demo
# user on a free loopback port, configures the add-in through the installer stand-in with that
# server's address (plus any /key=value given), and opens the Outlook stand-in's window.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "$0" "$@"; fi
dotnet build JalveVo.sln -nologo -v q
out=$(mktemp)
mono stubs/Server/bin/Debug/net48/Server.exe --port 0 --user demo@example.com:demo ${SERVER_ARGS:-} > "$out" &
server=$!
trap 'kill $server; rm -f "$out"' EXIT
until grep -q listening "$out"; do sleep 0.2; done
url=$(head -n 1 "$out" | grep -o 'http://[^ ]*[0-9]')
tail -f "$out" &
mono stubs/Setup/bin/Debug/net48/Setup.exe pelneTor/bin/Debug/net48/pelneTor.dll "/serverurl=$url" \
    "/ma5binpath=$PWD/stubs/MetadataAssistant/bin/Debug/net48/MetadataAssistant.exe" "$@"
mono stubs/Outlook/bin/Debug/net48/Outlook.exe
