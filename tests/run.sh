#!/usr/bin/env bash
# The README's build-and-test command: builds LunaQuest and its tests, lays out a fresh stand-in
# world for them (stubs/env.sh, beside the test assembly), and runs xunit.console under Mono.
set -e
# No build server outlives the build.
export MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0 UseSharedCompilation=false
cd "$(dirname "$0")/.."
dotnet build tests/LunaQuest.Tests.csproj -c Release -nologo -v q
export LUNAQUEST_STANDIN=$(mktemp -d /tmp/lunaquest-test.XXXXXX) LUNAQUEST_APPDIR=$PWD/tests/bin
unset DISPLAY
export LUNAQUEST_DISPLAY=${LUNAQUEST_TEST_DISPLAY:-78}
. stubs/env.sh
# SteamVR and the ALVR dashboard that the tests started do not outlive them.
trap 'pkill -f "$LUNAQUEST_STANDIN/SteamVR/bin/vrserver" || :; pkill -f "$LUNAQUEST_APPDIR/ALVR/ALVR Dashboard" || :' EXIT
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/LunaQuest.Tests.dll \
    -noshadow -xml tests/bin/results.xml "$@" || rc=$?
python3 -c "import xml.etree.ElementTree as E; a=E.parse('tests/bin/results.xml').getroot()[0].attrib; print('%s passed, %s failed' % (int(a['total']) - int(a['failed']) - int(a['skipped']), a['failed']))"
exit ${rc:-0}
