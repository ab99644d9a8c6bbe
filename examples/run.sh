#!/usr/bin/env bash
# Runs the example on the stand-ins: simulated HID printers from stubs/, and a pseudo-terminal pair
# from socat as the serial port. Then prints what the serial port and the printer received.
set -euo pipefail
cd "$(dirname "$0")/.."
command -v socat >/dev/null && command -v gcc >/dev/null || { apt-get update -qq && apt-get install -y -qq socat gcc >/dev/null; }
bash stubs/build.sh
run=$(mktemp -d)

# The serial printer: what the example writes to $run/ttyS0 lands in $run/serial.out.
socat -u "PTY,link=$run/ttyS0,raw,echo=0" "CREATE:$run/serial.out" &
socat_pid=$!
for _ in $(seq 50); do [ -e "$run/ttyS0" ] && break; sleep 0.1; done

# The device list, where establishdirectories looks for it with ProgramFiles(x86) set to $run/pf.
printf '%s\r\n' "$run/ttyS0,9600,Printer1,true" "COM2,19200,Printer2,false" \
    > "$run/pf\\Quavelor Systems\\Quavelor OPOS for .Net\\QuavelorSO.txt"

# Two simulated HID printers, and what the first one will send.
export HIDSIM_DIR=$run
cat > "$run/devices" <<DEVICES
\\\\?\\hid#vid_0a43&pid_0201#7&1&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} 0a43 0201 2001 1
\\\\?\\hid#vid_0a43&pid_0202#7&2&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} 0a43 0202 2002 0
DEVICES
printf 'READY: 2 tickets printed' > "$run/2001.in"

env "ProgramFiles(x86)=$run/pf" LD_LIBRARY_PATH="$PWD/stubs/bin" dotnet run --project examples/Example
sleep 0.5
kill "$socat_pid" 2>/dev/null || true

echo "The serial port received:"
cat "$run/serial.out"
echo "Printer 2001 received $(wc -c < "$run/2001.out") bytes; without the zero padding:"
tr -d '\000' < "$run/2001.out"
