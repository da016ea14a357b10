#!/usr/bin/env bash
# Startet Korrektur auf Linux mit den Stand-ins aus stubs/: baut, was fehlt, startet ohne DISPLAY
# ein Xvfb, dann den Ersatz der KI-Dienste auf 127.0.0.1 und das Programm mit einem eigenen Ordner,
# dessen einstellungen.json nur die Adresse dieses Ersatzes setzt. Den Schlüssel trägt man im
# Einstellungsfenster ein.
set -euo pipefail
cd "$(dirname "$0")"
PORT="${PORT:-8765}"
SCHLUESSEL="${SCHLUESSEL-test-schluessel}"
ORDNER="${ORDNER:-$HOME/.korrektur-linux}"
bash stubs/user32/bauen.sh
dotnet build -nologo -v q stubs/KiDienst/KiDienst.csproj
dotnet build -nologo -v q Korrektur.csproj
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :98 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    export DISPLAY=:98
    sleep 1
fi
mono stubs/KiDienst/bin/Debug/net48/KiDienst.exe "$PORT" "$SCHLUESSEL" &
trap 'kill $!' EXIT
mkdir -p "$ORDNER"
[ -f "$ORDNER/einstellungen.json" ] || echo "{\"ApiAdresse\":\"http://127.0.0.1:$PORT/v1/messages\"}" > "$ORDNER/einstellungen.json"
export LD_LIBRARY_PATH="$PWD/stubs/user32/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono bin/Debug/net48/Korrektur.exe --ordner "$ORDNER" "$@"
