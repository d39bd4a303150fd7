#!/usr/bin/env bash
# Builds TalkTerm and starts it with the stand-ins from stubs/ (the stand-in site stops when it
# exits), under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh
dotnet build src/TalkTerm.csproj -v q -nologo -o build/app >/dev/null
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs/bin:$PATH"
# The stand-in update and feedback site; TALKTERM_SITE_VERSION is the version it offers.
bash stubs/site.sh start "${TALKTERM_SITE_VERSION:-1.1.0}"
trap 'bash stubs/site.sh stop' EXIT
if [ -n "${DISPLAY:-}" ]; then mono build/app/TalkTerm.exe; else xvfb-run -a mono build/app/TalkTerm.exe; fi
