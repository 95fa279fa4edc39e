#!/usr/bin/env bash
# Stand-in for the serial scale: a pseudo-terminal pair (socat) whose program end is $BASCULA_PORT
# (default /dev/ttyUSB9, listed by SerialPort.GetPortNames under Mono) and a writer that sends the frame
# "ST,GS,+001.250kg" + CR LF every 250 ms to the other end. The weight in kg is read from
# $BASCULA_STATE/peso on every frame (default 1.250). Also builds $BASCULA_STATE/ptyfix.so: start mono
# with LD_PRELOAD pointing at it so Mono's SerialPort can open the pty (see README).
# Prints the writer's process id; killing it also stops socat.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${BASCULA_STATE:-$here/state/bascula}
port=${BASCULA_PORT:-/dev/ttyUSB9}
mkdir -p "$state"
[ -f "$state/ptyfix.so" ] || gcc -shared -fPIC -O2 -o "$state/ptyfix.so" "$here/bascula/ptyfix.c" -ldl
[ -f "$state/peso" ] || echo 1.250 > "$state/peso"
(
  socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$state/bascula-tty" & socat=$!
  trap 'kill $socat 2>/dev/null' EXIT; trap 'exit 0' TERM INT
  for _ in $(seq 1 50); do [ -e "$state/bascula-tty" ] && [ -e "$port" ] && break; sleep 0.1; done
  exec 3>"$state/bascula-tty"
  while kill -0 $socat 2>/dev/null; do
    LC_ALL=C printf 'ST,GS,+%07.3fkg\r\n' "$(cat "$state/peso" 2>/dev/null || echo 0)" >&3
    sleep 0.25
  done
) > "$state/bascula.log" 2>&1 &
echo $! > "$state/bascula.pid"
for _ in $(seq 1 50); do [ -e "$port" ] && break; sleep 0.1; done
cat "$state/bascula.pid"
