#!/usr/bin/env bash
# Starts the stand-in for the program's outside servers (stubs/StandIn): makes a CA and a TLS certificate
# for the host names, has Mono trust the CA (cert-sync --user), points the names at 127.0.0.1 in /etc/hosts,
# builds and starts the process on 127.0.0.1:443. State folder: $STANDIN_STATE (default stubs/state); build
# folder: $STANDIN_BUILD (default stubs/StandIn/artifacts).
# Prints the process id; stop it with: kill $(cat "$STANDIN_STATE/standin.pid")
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${STANDIN_STATE:-$here/state}
mkdir -p "$state"
hosts="pos-servicios.example backup-service.example respaldos-nube.example cloud-backups.example store-backup.example recuperacion.example informes.example pos.example traspasos.example apisandbox.facturama.mx api.facturama.mx"
if [ ! -f "$state/standin.crt" ]; then
  san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=RenveRen stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=RenveRen stand-in" -keyout "$state/standin.key" -out "$state/standin.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "${san%,}" > "$state/ext.cnf"
  openssl x509 -req -in "$state/standin.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile "$state/ext.cnf" -out "$state/standin.crt" 2>/dev/null
fi
cert-sync --quiet --user "$state/ca.crt" >/dev/null
grep -q "apisandbox.facturama.mx" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts
export no_proxy="${no_proxy:+$no_proxy,}$(echo $hosts | tr ' ' ',')"
build=${STANDIN_BUILD:-$here/StandIn/artifacts}
dotnet build "$here/StandIn/StandIn.csproj" -nologo -v q -clp:ErrorsOnly --artifacts-path "$build" >/dev/null
nohup dotnet "$build/bin/StandIn/debug/StandIn.dll" "$state" > "$state/standin.log" 2>&1 &
echo $! > "$state/standin.pid"
for _ in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.5; done
cat "$state/standin.pid"
