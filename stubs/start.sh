#!/usr/bin/env bash
# Builds the launcher and the login stand-in, starts the stand-in in the background, runs the
# launcher under Mono against it, and stops the stand-in when the launcher exits.
set -euo pipefail
cd "$(dirname "$0")/.."
port=8171
dotnet build src -c Release -o out
dotnet build stubs/login-server -c Release -o out/login-server
dotnet out/login-server/login-server.dll "$port" &
stub=$!
trap 'kill $stub' EXIT
export MULTICLIENT_LOGIN_URL="http://127.0.0.1:$port/login"
mono out/GalnoZa.Multiclient.exe
