#!/bin/sh
# Stands in for Windows: builds the native stand-in libwin32stub.so (see win32stub.c) into each OUTDIR.
# Usage: stubs/build.sh OUTDIR...
set -e
src="$(dirname "$0")/win32stub.c"
for out in "$@"; do mkdir -p "$out"; gcc -shared -fPIC -O2 -o "$out/libwin32stub.so" "$src"; done
