#!/bin/sh
# Stand-in for Steam's handler of the URI steam://rungameid/250820 (start SteamVR). The start
# script installs it as the executable file $LUNAQUEST_STANDIN/bin/steam:/rungameid/250820, which
# Mono runs when LunaQuest calls Process.Start("steam://rungameid/250820"). It starts the vrserver
# stand-in detached, with its output in a log, and returns at once; it does nothing when a vrserver
# already runs. A shell stays as vrserver's parent and reaps it the moment it is killed, so no
# zombie named vrserver lingers for LunaQuest's process checks.
pgrep -x vrserver >/dev/null && exit 0
cd "$LUNAQUEST_STANDIN/SteamVR" || exit 1
setsid sh -c '"$0"; :' "$LUNAQUEST_STANDIN/SteamVR/bin/vrserver" >>"$LUNAQUEST_STANDIN/SteamVR/vrserver.log" 2>&1 </dev/null &
exit 0
