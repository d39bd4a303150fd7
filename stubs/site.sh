#!/usr/bin/env bash
# The stand-in site (site.py) on this machine only: "setup" makes its certificate for nordatia.net
# and dougoliver.example, trusts it (the system's and Mono's stores) and maps both names to
# 127.0.0.1 in /etc/hosts; "start [VERSION]" also builds the stand-in installer and starts the site
# in the background (pid in /tmp/talkterm-site.pid, data in ~/.local/share/talkterm-stubs/site);
# "stop" stops it by its pid. Run as root.
set -e
cd "$(dirname "$0")"
state=/var/lib/talkterm-site
setup() {
  mkdir -p "$state"
  if [ ! -f "$state/site.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TalkTerm stand-in site" \
      -addext "subjectAltName=DNS:nordatia.net,DNS:dougoliver.example" \
      -keyout "$state/site.key" -out "$state/site.crt" 2>/dev/null
    cp "$state/site.crt" /usr/local/share/ca-certificates/talkterm-site.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
  fi
  for name in nordatia.net dougoliver.example; do
    grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
  done
  [ -f TalkTerm-setup.exe ] || mcs -out:TalkTerm-setup.exe installer.cs >/dev/null
}
stop() {
  if [ -f /tmp/talkterm-site.pid ]; then kill "$(cat /tmp/talkterm-site.pid)" 2>/dev/null || true; rm -f /tmp/talkterm-site.pid; fi
}
case "${1:-start}" in
setup) setup ;;
stop) stop ;;
start)
  setup
  stop
  python3 site.py --version "${2:-1.1.0}" --setup TalkTerm-setup.exe --data "$HOME/.local/share/talkterm-stubs/site" \
    --cert "$state/site.crt" --key "$state/site.key" >/dev/null 2>&1 &
  echo $! > /tmp/talkterm-site.pid
  ;;
esac
