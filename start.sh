#!/usr/bin/env bash
# Publishes the uninstaller, lays an installation of TokFlow in the Wine prefix as the installer
# would (the stubs/ stand-ins, the uninstaller and the HKCU entry) and starts the uninstaller there.
set -euo pipefail
cd "$(dirname "$0")"
export WINEPREFIX="${WINEPREFIX:-$HOME/.wine}" WINEDEBUG="${WINEDEBUG:--all}"
dotnet publish src -c Release -o publish
wineboot -i
wineserver -w
# Wine has no "Segoe UI", which the dialog asks for.
wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v 'Segoe UI' /t REG_SZ /d 'Liberation Sans' /f
target="$WINEPREFIX/drive_c/Program Files/TokFlow"
rm -rf "$target"
mkdir -p "$target"
cp stubs/TokFlow.exe stubs/TokFlow.installation publish/Desinstalar-TokFlow.exe "$target/"
wine reg add 'HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\TokFlow' /v InstallLocation /t REG_SZ /d 'C:\Program Files\TokFlow' /f
wine 'C:\Program Files\TokFlow\Desinstalar-TokFlow.exe'
