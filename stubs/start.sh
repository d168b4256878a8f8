#!/usr/bin/env bash
# Start command of LunaQuest here: lays out the stand-in world (stubs/env.sh), then runs
# `mono LunaQuest.exe` with the arguments it was given (--tray included).
. "$(dirname "$0")/env.sh" || exit 1
cd "$APPDIR" && exec mono "$APPDIR/LunaQuest.exe" "$@"
