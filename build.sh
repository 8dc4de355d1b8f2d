#!/usr/bin/env bash
# Builds the program, the tests and both stand-ins (stubs/server, stubs/user32/libuser32.so).
set -eu
cd "$(dirname "$0")"
dotnet build tests -c Release -nologo -v q
dotnet build stubs/server -c Release -nologo -v q
gcc -shared -fPIC -fvisibility=hidden -O2 -Wall -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXtst -lXfixes -lpthread
