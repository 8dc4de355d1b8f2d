#!/usr/bin/env bash
# Builds everything, then runs the program's own modes and the xunit tests, as a user would:
# on an Xvfb display with the user32 stand-in, against the stand-in server on a free loopback port.
# Ends with one line "N passed, N failed" and exits non-zero when anything failed.
set -u
cd "$(dirname "$0")"
if [ -z "${CLOUDCLIP_TEST_DISPLAY:-}" ]; then
  bash build.sh || { echo "0 passed, 1 failed"; exit 1; }
  CLOUDCLIP_TEST_DISPLAY=1 XUNIT="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    exec xvfb-run -a -s "-screen 0 1280x800x24" bash "$0"
fi
work=$(mktemp -d)
# A home of its own keeps settings, the DPAPI key and the registry of this run apart from the user's.
export HOME="$work/home" LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mkdir -p "$HOME"
mono stubs/server/bin/Release/net48/Server.exe 0 > "$work/server" & server=$!
trayer > /dev/null 2>&1 & tray=$!
trap 'kill $server $tray 2>/dev/null; rm -rf "$work"' EXIT
for _ in $(seq 100); do [ -s "$work/server" ] && break; sleep 0.1; done
export CLOUDCLIP_SERVER=$(head -n 1 "$work/server")
exe=src/bin/Release/net48/CloudClip.exe passed=0 failed=0
mode() {
  local want=$1; shift
  if out=$(timeout 120 mono "$exe" "$@" 2>&1) && grep -qF -- "$want" <<< "$out"; then passed=$((passed + 1)); echo "PASS $1"
  else failed=$((failed + 1)); echo "FAIL $1"; echo "$out"; fi
}
mode "INPUT layout and JSON arrays OK" --self-test
mode "Native clipboard upload / download OK" --integration-test "$CLOUDCLIP_SERVER"
mode '"cpuPercent":' --smoke-test
timeout 900 mono "$XUNIT" tests/bin/Release/net48/CloudClip.Tests.exe -noshadow -appdomains denied -xml "$work/xunit.xml"
counts=$(grep -o '<assembly [^>]*>' "$work/xunit.xml" 2>/dev/null | sed -E 's/.* passed="([0-9]+)" failed="([0-9]+)".* errors="([0-9]+)".*/\1 \2 \3/')
read -r p f e <<< "${counts:-0 1 0}"
passed=$((passed + p)); failed=$((failed + f + e))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
