#!/usr/bin/env bash
# Builds TalkTerm and starts it with the stand-ins from stubs/, under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh
dotnet build src/TalkTerm.csproj -v q -nologo -o build/app >/dev/null
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs/bin:$PATH"
if [ -n "${DISPLAY:-}" ]; then mono build/app/TalkTerm.exe; else xvfb-run -a mono build/app/TalkTerm.exe; fi
