# Stand-in world for LunaQuest on Linux (sourced by stubs/start.sh and .ci/run; not part of the
# Windows program). Builds what is missing, lays out the state folder and the files of the
# stand-ins on first use (standins.md), and exports the environment LunaQuest runs in:
# LUNAQUEST_STANDIN (state folder), LocalAppData, XDG_CONFIG_HOME (%AppData%), MONO_IOMAP, PATH
# (adb.exe and steam:/rungameid/250820) and DISPLAY (Xvfb, openbox and a tray started when
# there is none).
# No build server outlives the build.
export MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0 UseSharedCompilation=false
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export LUNAQUEST_STANDIN=${LUNAQUEST_STANDIN:-$HOME/.lunaquest-standin}
S=$LUNAQUEST_STANDIN
APPDIR=${LUNAQUEST_APPDIR:-$ROOT/bin}

# LunaQuest itself, rebuilt when a source is newer than the exe.
if [ ! -f "$ROOT/bin/LunaQuest.exe" ] || [ -n "$(find "$ROOT/src" "$ROOT/stubs/Valve" "$ROOT/stubs/WinRT" -newer "$ROOT/bin/LunaQuest.exe" 2>/dev/null | head -1)" ]; then
    dotnet build "$ROOT/LunaQuest.csproj" -c Release -nologo -v q >&2 || return 1
fi
# SteamVR's server and the ALVR dashboard (one native program, two names), and the Win32 library.
mkdir -p "$S/SteamVR/bin/win64" "$S/lib" "$S/bin/steam:/rungameid" "$S/Steam/config" \
         "$S/LocalAppData/openvr" "$S/AppData" "$S/headset" "$S/vr/overlays" "$S/bluetooth"
if [ ! -x "$S/SteamVR/bin/vrserver" ] || [ -n "$(find "$ROOT/stubs/vrserver" -name '*.cs' -newer "$S/SteamVR/bin/vrserver" | head -1)" ]; then
    dotnet build "$ROOT/stubs/vrserver/vrserver.csproj" -c Release -nologo -v q -o "$S/SteamVR/bin" >&2 || return 1
fi
if [ ! -f "$S/lib/libwin32.so" ] || [ "$ROOT/stubs/win32.c" -nt "$S/lib/libwin32.so" ]; then
    gcc -shared -fPIC -O2 -o "$S/lib/libwin32.so" "$ROOT/stubs/win32.c" -lX11 -lXtst >&2 || return 1
fi
ln -sf "$ROOT/stubs/adb.exe" "$S/bin/adb.exe"
ln -sf "$ROOT/stubs/steam-rungameid.sh" "$S/bin/steam:/rungameid/250820"
[ -f "$S/SteamVR/bin/win64/openvr_api.dll" ] || echo "Stand-in for SteamVR's openvr_api.dll: the Valve.VR stand-in is compiled into LunaQuest." > "$S/SteamVR/bin/win64/openvr_api.dll"
[ -f "$S/Steam/config/steamvr.vrsettings" ] || echo '{"steamvr":{}}' > "$S/Steam/config/steamvr.vrsettings"
[ -f "$S/LocalAppData/openvr/openvrpaths.vrpath" ] || printf '{"config":["%s"],"external_drivers":[],"jsonid":"vrpathreg","log":["%s"],"runtime":["%s"],"version":1}\n' \
    "$S/Steam/config" "$S/Steam/logs" "$S/SteamVR" > "$S/LocalAppData/openvr/openvrpaths.vrpath"
[ -f "$S/vr/devices.json" ] || echo '[]' > "$S/vr/devices.json"
touch "$S/vr/events"

# Beside the exe: the bundled ALVR folder, the headset app, and the dllmap for the Win32 stand-in.
mkdir -p "$APPDIR/ALVR"
cp -r "$ROOT/stubs/ALVR/." "$APPDIR/ALVR/"
for f in vrserver.dll vrserver.runtimeconfig.json vrserver.deps.json; do cp -u "$S/SteamVR/bin/$f" "$APPDIR/ALVR/"; done
[ "$APPDIR/ALVR/ALVR Dashboard.exe" -nt "$S/SteamVR/bin/vrserver" ] || cp "$S/SteamVR/bin/vrserver" "$APPDIR/ALVR/ALVR Dashboard.exe"
[ -f "$APPDIR/LunaQuest-Client.apk" ] || "$ROOT/stubs/adb.exe" standin apk "$APPDIR/LunaQuest-Client.apk" alvr.client.lunaquest >/dev/null
cat > "$APPDIR/LunaQuest.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <dllmap dll="kernel32.dll" target="$S/lib/libwin32.so"/>
  <dllmap dll="user32.dll" target="$S/lib/libwin32.so"/>
  <startup><supportedRuntime version="v4.0" sku=".NETFramework,Version=v4.8"/></startup>
</configuration>
XML

export LocalAppData="$S/LocalAppData" XDG_CONFIG_HOME="$S/AppData" MONO_IOMAP=all FONTCONFIG_FILE="$ROOT/stubs/fonts.conf"
case ":$PATH:" in *":$S/bin:"*) ;; *) export PATH="$S/bin:$PATH" ;; esac
# Background programs keep none of the caller's descriptors (a lock held around a test run).
nofds() { for fd in $(ls /proc/$BASHPID/fd); do [ "$fd" -gt 2 ] && eval "exec $fd>&-"; done; exec "$@" >/dev/null 2>&1; }
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${LUNAQUEST_DISPLAY:-77}
    if ! xdpyinfo >/dev/null 2>&1; then
        (nofds Xvfb "$DISPLAY" -screen 0 1366x900x24 -nolisten tcp -noreset &)
        for i in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
        # A window manager (minimise, title bars) and a notification area for the tray icon.
        (nofds openbox &)
        (nofds trayer --edge bottom --align right --widthtype request --height 28 &)
        sleep 1
    fi
fi
