#!/bin/sh
# Ersatz für Windows' user32, kernel32, advapi32, dwmapi und uxtheme, unter Linux benutzt: baut die
# eine Bibliothek nach bin/ und legt die anderen Namen als Verweise daneben.
# Danach: LD_LIBRARY_PATH=<dieser Ordner>/bin mono Korrektur.exe
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o bin/libuser32.so user32.c -lX11 -lXtst -lXfixes -lpthread
for name in kernel32 advapi32 dwmapi uxtheme; do ln -sf libuser32.so bin/lib$name.so; done
