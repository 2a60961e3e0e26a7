#!/usr/bin/env bash
# Starts the community server stand-in on 127.0.0.1:8080, then the launcher in out/ (built by
# ./build.sh), which starts the game stand-in; lines typed then go through the launcher.
cd "$(dirname "$0")/../out" || exit 1
mono CommunityServer.exe 8080 > community-server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
MONO_IOMAP=all mono Launcher.exe "$@"
