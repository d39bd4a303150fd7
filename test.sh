#!/usr/bin/env bash
# Installs what is missing (apt-get), builds TalkTerm and its tests, starts the local sshd (stopped
# again by its pid), and runs the tests. The last line is "N passed, N failed".
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete xvfb openssh-server sudo nano gcc openssl python3 ca-certificates; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
bash stubs/build.sh
# The stand-in site's certificate, names and installer; the tests start and stop the site itself.
bash stubs/site.sh setup
bash stubs/site.sh stop
dotnet build tests/TalkTerm.Tests.csproj -nologo -v q -o build/tests
started=""
if ! [ -f /tmp/talkterm-sshd.pid ] || ! kill -0 "$(cat /tmp/talkterm-sshd.pid)" 2>/dev/null; then started=1; fi
bash sshd.sh
stop() { if [ -n "$started" ]; then kill "$(cat /tmp/talkterm-sshd.pid)" 2>/dev/null || true; fi; }
trap stop EXIT
home=$(mktemp -d)
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)
set +e
HOME="$home" XDG_CONFIG_HOME="$home/.config" LD_LIBRARY_PATH="$PWD/stubs" xvfb-run -a mono "$runner" build/tests/TalkTerm.Tests.dll -noshadow -noappdomain | tee build/test.log
set -e
rm -rf "$home"
line=$(grep -E 'Total: [0-9]+' build/test.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
if [ -z "$line" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" = 0 ] && [ "$errors" = 0 ]
