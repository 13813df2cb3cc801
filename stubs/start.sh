#!/usr/bin/env bash
# Stand-in start command: readies this (Debian, root, offline) machine to run GarsaNix against stubs/FiscalServices,
# the local replacement for SEFAZ SVRS homologation and the NFS-e national API, then runs the program with Mono.
#   stubs/start.sh              ready the machine, start the stand-in server, build and run GarsaNix (xvfb-run if no $DISPLAY),
#                               stop the server when the program exits
#   stubs/start.sh --services   (or STUBS_ONLY=1) ready the machine and leave only the server running, for curl and tests
#   stubs/start.sh --stop       stop a server left running by --services
# Idempotent. Work files (CA, server certificate, build log, server log and pid) go to stubs/.work/ (git-ignored).
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"; ROOT="$(dirname "$STUBS")"; WORK="$STUBS/.work"
HOSTS="nfe-homologacao.svrs.rs.gov.br nfce-homologacao.svrs.rs.gov.br sefin.producaorestrita.nfse.gov.br sefin.nfse.gov.br"
CA_NAME="GarsaNix Stand-in Local CA"; SYSTEM_CA=/usr/local/share/ca-certificates/garsanix-standin-ca.crt
MODE=app; [ "${STUBS_ONLY:-}" = 1 ] && MODE=services
case "${1:-}" in --services) MODE=services ;; --stop) MODE=stop ;; "") ;; *) echo "usage: $0 [--services|--stop]" >&2; exit 2 ;; esac
log() { echo "[start.sh] $*"; }
mkdir -p "$WORK"

stop_server() {
  local pid; pid="$(cat "$WORK/server.pid" 2>/dev/null || true)"
  if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && grep -q FiscalServices "/proc/$pid/cmdline" 2>/dev/null; then
    log "stopping stand-in server (pid $pid)"; kill "$pid"; for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
  rm -f "$WORK/server.pid"
}
[ "$MODE" = stop ] && { stop_server; exit 0; }
[ "$(id -u)" = 0 ] || { echo "run as root (it writes /etc/hosts and the system CA store)" >&2; exit 1; }

# (d) Debian packages
need=""; pkgs="openssl ca-certificates curl mono-complete"; [ "$MODE" = app ] && pkgs="$pkgs xvfb xauth"
for p in $pkgs; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep "install ok installed" >/dev/null || need="$need $p"; done
if [ -n "$need" ]; then log "installing:$need"; apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
command -v dotnet >/dev/null || { echo "dotnet (.NET 10 SDK) is missing" >&2; exit 1; }

# (a) local CA and a server certificate for the four host names
cd "$WORK"
if ! [ -s ca.crt ] || ! [ -s ca.key ]; then
  log "making the local CA"; rm -f server.*
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt -subj "/CN=$CA_NAME" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
san="$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)"; san="${san%,}"
if ! [ -s server.pfx ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 || ! openssl x509 -in server.crt -noout -checkend 2592000 >/dev/null \
   || ! openssl x509 -in server.crt -noout -ext subjectAltName 2>/dev/null | tr -d ' \n' | grep -x >/dev/null "X509v3SubjectAlternativeName:${san}"; then
  log "making the server certificate"
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=nfe-homologacao.svrs.rs.gov.br" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -in server.crt -inkey server.key -out server.pfx -passout pass: ; rm -f server.csr server.ext
fi
if ! cmp -s ca.crt "$SYSTEM_CA"; then
  log "trusting the local CA (update-ca-certificates)"; cp ca.crt "$SYSTEM_CA"; update-ca-certificates >/dev/null 2>&1
fi
# Debian's mono hook (/etc/ca-certificates/update.d/mono-keystore) syncs Mono's store; check it, else sync by hand.
# certmgr prints a serial number with its bytes reversed.
mono_serial() { openssl x509 -in "$1" -noout -serial | cut -d= -f2 | fold -w2 | tac | tr -d '\n'; }
mono_has_ca() { certmgr -list -c -m Trust 2>/dev/null | tr -d ' ' | grep -i >/dev/null "SerialNumber:$(mono_serial ca.crt)"; }
mono_has_ca || { log "syncing Mono's trust store (cert-sync)"; cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; }
mono_has_ca || { echo "Mono does not list the local CA in its Trust store" >&2; exit 1; }

# (b) host names to 127.0.0.1
for h in $HOSTS; do
  awk -v h="$h" '$1=="127.0.0.1" { for (i = 2; i <= NF && $i !~ /^#/; i++) if ($i == h) f = 1 } END { exit !f }' /etc/hosts \
    || { log "mapping $h to 127.0.0.1"; [ -z "$(tail -c1 /etc/hosts)" ] || echo >> /etc/hosts; echo "127.0.0.1 $h # GarsaNix stand-in" >> /etc/hosts; }
done

# (c) the test A1 in Mono's CurrentUser\My store, with its private key
A1="$ROOT/tests/data"
[ -s "$A1/a1.pfx" ] && [ -s "$A1/a1.crt" ] || bash "$A1/make-a1.sh"
if ! certmgr -list -c My 2>/dev/null | tr -d ' ' | grep -i >/dev/null "SerialNumber:$(mono_serial "$A1/a1.crt")"; then
  log "importing the test A1 into Mono's CurrentUser My store"
  certmgr -add -c My "$A1/a1.crt" >/dev/null; certmgr -importKey -c -p teste My "$A1/a1.pfx" >/dev/null
fi

# (e) build and start the stand-in server, wait until it answers through the real host name and the trusted CA
stop_server
log "building stubs/FiscalServices"
dotnet build "$STUBS/FiscalServices" -c Release -nologo -v q > "$WORK/server-build.log" 2>&1 || { cat "$WORK/server-build.log"; exit 1; }
nohup dotnet "$STUBS/FiscalServices/bin/Release/net10.0/FiscalServices.dll" "$WORK/server.pfx" > "$WORK/server.log" 2>&1 &
echo $! > "$WORK/server.pid"
for i in $(seq 100); do
  curl -s -o /dev/null https://nfe-homologacao.svrs.rs.gov.br/ws/ && break # any HTTP answer through the trusted CA
  kill -0 "$(cat "$WORK/server.pid")" 2>/dev/null || { cat "$WORK/server.log"; exit 1; }
  [ "$i" = 100 ] && { echo "stand-in server did not answer; see $WORK/server.log" >&2; stop_server; exit 1; }; sleep 0.2
done
log "stand-in server up on 127.0.0.1:443 (pid $(cat "$WORK/server.pid"), log $WORK/server.log)"
if [ "$MODE" = services ]; then log "services only: stop with $0 --stop"; exit 0; fi

# (f) build and run the program; stop the server when it exits
trap stop_server EXIT
cd "$ROOT"
dotnet build src/GarsaNix.csproj -nologo
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/GarsaNix.exe; else xvfb-run -a mono src/bin/Debug/net48/GarsaNix.exe; fi
