#!/usr/bin/env bash
# Starts CloudClip here: the stand-in sync server on a free loopback port, a tray (trayer), and the
# program with the user32 stand-in, on $DISPLAY or, where there is none, on a new Xvfb display.
set -eu
cd "$(dirname "$0")"
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1280x800x24" bash "$0"
bash build.sh
address=$(mktemp)
mono stubs/server/bin/Release/net48/Server.exe 0 > "$address" & server=$!
trayer > /dev/null 2>&1 & tray=$!
trap 'kill $server $tray 2>/dev/null; rm -f "$address"' EXIT
for _ in $(seq 100); do [ -s "$address" ] && break; sleep 0.1; done
echo "Stand-in server: $(head -n 1 "$address") (enter it as the server address in the settings dialog)"
LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono src/bin/Release/net48/CloudClip.exe
