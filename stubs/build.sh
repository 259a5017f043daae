#!/bin/sh
# Stands in for Windows: builds the native stand-in libwin32stub.so (see win32stub.c) into each OUTDIR.
# Usage: stubs/build.sh OUTDIR...
set -e
src="$(dirname "$0")/win32stub.c"
# libole32.so is the same library under the name Mono's own COM support looks for on LD_LIBRARY_PATH.
for out in "$@"; do mkdir -p "$out"; gcc -shared -fPIC -O2 -o "$out/libwin32stub.so" "$src"; ln -sf libwin32stub.so "$out/libole32.so"; done
