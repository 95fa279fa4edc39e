#!/usr/bin/env bash
# Stand-in for the ticket printer: a CUPS queue ($IMPRESORA_NOMBRE, default RenveRen-Termica) whose
# backend (stubs/impresora/renveren-impresora) appends each job's bytes to
# $IMPRESORA_STATE/<queue>.bin (default stubs/state/impresora). Installs the backend, starts cupsd when
# it isn't running and adds the queue. Prints cupsd's process id when this script started it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${IMPRESORA_STATE:-$here/state/impresora}
nombre=${IMPRESORA_NOMBRE:-RenveRen-Termica}
backends=/usr/lib/cups/backend
mkdir -p "$state"
state=$(cd "$state" && pwd)
# Mode 0700 makes CUPS run the backend as root, so it can write to any state folder.
install -m 0700 -o root "$here/impresora/renveren-impresora" "$backends/renveren-impresora"
corre() { LC_ALL=C lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
if ! corre; then
  mkdir -p /run/cups
  cupsd
  for _ in $(seq 1 50); do corre && break; sleep 0.1; done
  cat /run/cups/cupsd.pid
fi
# A raw queue has no paper sizes, which Mono's PrintDocument needs for labels; with this PPD, PostScript
# passes through unchanged and `lp -o raw` jobs stay raw. CUPS 2.4 warns that PPDs are deprecated.
lpadmin -p "$nombre" -E -v "renveren-impresora:$state" -P "$here/impresora/renveren-impresora.ppd" 2>/dev/null
