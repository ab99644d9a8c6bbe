#!/usr/bin/env bash
# Builds the HID stand-in hidsim.c into stubs/bin as hid.dll.so, with setupapi.dll.so and
# kernel32.dll.so linked to it; put stubs/bin on LD_LIBRARY_PATH to use it.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/hid.dll.so hidsim.c -lpthread
ln -sf hid.dll.so bin/setupapi.dll.so
ln -sf hid.dll.so bin/kernel32.dll.so
