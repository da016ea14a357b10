#!/usr/bin/env bash
# Baut alles (Programm, Stand-ins unter stubs/, Tests) und führt die Tests aus.
# Die Tests mit Fenstern brauchen eine Anzeige: ohne DISPLAY startet ein eigenes Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/user32/bauen.sh
dotnet build -nologo -v q stubs/KiDienst/KiDienst.csproj
dotnet build -nologo -v q Korrektur.csproj
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :97 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    trap 'kill $!' EXIT
    export DISPLAY=:97
    sleep 1
fi
export LD_LIBRARY_PATH="$PWD/stubs/user32/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet test -nologo tests/Korrektur.Tests.csproj
