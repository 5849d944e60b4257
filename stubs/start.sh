#!/usr/bin/env bash
# Builds the launcher, the game client stand-in (as client/otclient.exe beside the launcher) and
# the login stand-in, starts the login stand-in in the background, runs the launcher under Mono
# against it, and stops the login stand-in when the launcher exits.
set -euo pipefail
cd "$(dirname "$0")/.."
port=8171
dotnet build src -c Release -o out
dotnet build stubs/otclient -c Release -o out/client
dotnet build stubs/login-server -c Release -o out/login-server
dotnet out/login-server/login-server.dll "$port" &
stub=$!
trap 'kill $stub' EXIT
export MULTICLIENT_LOGIN_URL="http://127.0.0.1:$port/login"
mono out/GalnoZa.Multiclient.exe
