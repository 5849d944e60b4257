#!/usr/bin/env bash
# Builds the launcher and runs it under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -o out
mono out/GalnoZa.Multiclient.exe
