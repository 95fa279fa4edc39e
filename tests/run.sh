#!/usr/bin/env bash
# Builds the solution, starts the stand-in servers (stubs/start.sh) and the printer (stubs/impresora.sh),
# runs the xunit tests under Mono in a sandbox home (so the trial marks and settings of this machine stay
# untouched), stops what it started and ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build RenveRen.sln -nologo -v q -clp:ErrorsOnly || exit 1
out=tests/bin/Debug/net48
rm -rf "$out/datos"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
sandbox=$(mktemp -d)
export STANDIN_STATE=$sandbox/standin
pid=$(bash stubs/start.sh) || { echo "0 passed, 1 failed"; exit 1; }
export IMPRESORA_STATE=$sandbox/impresora IMPRESORA_NOMBRE=RenveRen-Pruebas
cupsd_pid=$(bash stubs/impresora.sh) || { kill $pid; echo "0 passed, 1 failed"; exit 1; }
trap 'lpadmin -x $IMPRESORA_NOMBRE 2>/dev/null; kill $pid $cupsd_pid 2>/dev/null' EXIT
set -a; . "$STANDIN_STATE/access-public.txt"; set +a
mkdir -p "$sandbox/home"
HOME=$sandbox/home cert-sync --quiet --user "$STANDIN_STATE/ca.crt" >/dev/null
log=$sandbox/xunit.log
run() { if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then xvfb-run -a "$@"; else "$@"; fi; }
HOME=$sandbox/home run mono "$runner" "$out/RenveRen.Tests.dll" -noshadow -nologo 2>&1 | tee "$log"
sum=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$log" | tail -1)
[ -n "$sum" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$sum"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$sum")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$sum"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$sum")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$((failed + errors))" -eq 0 ]
