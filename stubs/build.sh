#!/usr/bin/env bash
# Builds the stand-ins in stubs/ (see README) with the machine's gcc.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libadvapi32.so advapi32.c
gcc -shared -fPIC -O2 -o libwinmm.so winmm.c
