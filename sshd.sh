#!/usr/bin/env bash
# Starts the local SSH server to connect to: Debian's openssh-server on 127.0.0.1:2222, with the
# test account tester (password talkterm, in the sudo group). Run as root. Stop it with
#   kill "$(cat /tmp/talkterm-sshd.pid)"
set -e
for p in openssh-server sudo nano; do dpkg -s "$p" >/dev/null 2>&1 || need="${need:-} $p"; done
if [ -n "${need:-}" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
ssh-keygen -A >/dev/null
mkdir -p /run/sshd
id tester >/dev/null 2>&1 || useradd -m -s /bin/bash -c "Test Account" tester
echo 'tester:talkterm' | chpasswd
usermod -aG sudo tester
# The trial account's shell reports its working directory (OSC 7), which Debian's bash doesn't by itself.
grep -q 'TalkTerm trial' ~tester/.bashrc || echo 'PROMPT_COMMAND='"'"'printf "\033]7;file://%s%s\007" "$HOSTNAME" "$PWD"'"'"' # TalkTerm trial' >> ~tester/.bashrc
if [ -f /tmp/talkterm-sshd.pid ] && kill -0 "$(cat /tmp/talkterm-sshd.pid)" 2>/dev/null; then exit 0; fi
/usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o PidFile=/tmp/talkterm-sshd.pid
for _ in $(seq 50); do [ -s /tmp/talkterm-sshd.pid ] && break; sleep 0.1; done
echo "sshd on 127.0.0.1:2222, pid $(cat /tmp/talkterm-sshd.pid)"
