#!/usr/bin/env bash
# Starts LayoutKeeper under Xvfb with a system tray (trayer) and the Windows stand-in, on a copy of
# the example desktop stubs/desktop.txt. Run ./build.sh first. Usage: ./run.sh [RUNDIR] [program arguments]
set -euo pipefail
cd "$(dirname "$0")"
run=$(realpath -m "${1:-/tmp/layoutkeeper-run}"); shift || true
export DISPLAY=${DISPLAY_NUMBER:-:77} HOME=$run/home LAYOUTKEEPER_DESKTOP=$run/desktop.txt
mkdir -p "$HOME"
[ -f "$run/desktop.txt" ] || cp -P stubs/desktop.txt stubs/fakewin stubs/fakenotes stubs/fakepaint "$run/"
if ! xdpyinfo >/dev/null 2>&1; then
  Xvfb "$DISPLAY" -screen 0 2560x800x24 >/dev/null 2>&1 &
  sleep 1
  trayer --edge top --align left --margin 600 --widthtype request --height 24 >/dev/null 2>&1 &
  sleep 1
fi
cd LayoutKeeper.App/bin/Release/net48
export LD_LIBRARY_PATH=$PWD
exec mono LayoutKeeper.exe "$@"
