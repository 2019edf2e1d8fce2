#!/usr/bin/env bash
# Builds the modem-line shim, then builds and tests every project.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build
LD_PRELOAD=$PWD/stubs/ptymodem.so xvfb-run -a dotnet test --no-build
