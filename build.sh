#!/usr/bin/env bash
# Builds the launcher, the stand-ins of stubs/ and the tests, and lays out out/ like the game's
# own folder: Launcher.exe, libuser32.so, Game_Original.exe, ParseOctane.dll, CommunityServer.exe
# and riffracer.cfg.
set -e
cd "$(dirname "$0")"
dotnet build Launcher.csproj -c Release -o out
dotnet build stubs/CommunityServer -c Release -o out
dotnet build stubs/Game -c Release -o out
gcc -shared -fPIC -O2 -Wall -o out/libuser32.so stubs/user32/user32.c -lX11
cp stubs/ParseOctane.dll stubs/riffracer.cfg out/
dotnet build tests -c Release
