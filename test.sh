#!/usr/bin/env bash
# Publishes the uninstaller, builds the tests and runs them under Wine, in a new prefix of their own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet publish src -c Release -o publish
dotnet build tests -c Release
export WINEPREFIX="$(mktemp -d)/prefix" WINEDEBUG=-all
trap 'wineserver -k || true; rm -rf "$(dirname "$WINEPREFIX")"' EXIT
wineboot -i
wineserver -w
# Wine cannot make a link itself; the tests look for C:\link.
mkdir "$WINEPREFIX/drive_c/target"
ln -s target "$WINEPREFIX/drive_c/link"
export TOKFLOW_UNINSTALLER="$(winepath -w "$PWD/publish/Desinstalar-TokFlow.exe")"
log="$(dirname "$WINEPREFIX")/tests.log"
status=0
# A run that never ends is stopped after five minutes. A crash under Wine can end with 0, so the
# runner's summary must be there too.
timeout 300 wine tests/bin/Release/net10.0-windows/win-*/Tests.exe | tee "$log" || status=$?
grep -q 'Total: [1-9]' "$log" || { echo "test.sh: the test runner printed no summary" >&2; exit 1; }
exit "$status"
