#!/usr/bin/env bash
# Run environment for the stand-ins of the two servers 008 calls, which cannot be had here: the
# DUA backend REST API (stubs/backend) and the sign-in endpoint login.microsoftonline.com
# (stubs/signin). `up` makes a network namespace with only loopback, whose hosts file maps that
# name to 127.0.0.1, a local CA that Mono trusts (cert-sync --user) and a server certificate from
# it, and starts both stand-ins inside the namespace. Whatever runs through `exec` (the wizard,
# the tests, the provisioning command) sees them; no traffic can leave loopback.
#
#   stubs/dua-env.sh up                    start (idempotent)
#   stubs/dua-env.sh provision --org ID    store an access token as the installer does
#   stubs/dua-env.sh exec CMD [ARGS...]    run CMD inside the namespace
#   stubs/dua-env.sh status | down
#
# Settings: DUA_STATE (state folder, default /tmp/dua-env), DUA_NETNS (default dua),
# DUA_BACKEND_PORT (default 5080). Needs root, iproute2, openssl, curl, node, mono, cert-sync.
set -euo pipefail

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
STATE=${DUA_STATE:-/tmp/dua-env}
NS=${DUA_NETNS:-dua}
PORT=${DUA_BACKEND_PORT:-5080}
LOGIN=login.microsoftonline.com
BACKEND_URL="http://127.0.0.1:$PORT"
PKI=$STATE/pki

log() { echo "dua-env: $*" >&2; }
die() { log "$*"; exit 1; }

in_ns() {
  # Proxy settings are dropped: nothing outside the namespace can be reached from it.
  ip netns exec "$NS" env -u http_proxy -u https_proxy -u HTTP_PROXY -u HTTPS_PROXY -u all_proxy -u ALL_PROXY "$@"
}

ns_exists() { ip netns list 2>/dev/null | awk '{print $1}' | grep -qx "$NS"; }

make_pki() {
  mkdir -p "$PKI"
  if [[ ! -s $PKI/ca.pem ]]; then
    log "making local CA in $PKI"
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
      -keyout "$PKI/ca.key" -out "$PKI/ca.pem" \
      -subj "/CN=DUA stand-in local CA $(openssl rand -hex 4)" \
      -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f "$PKI/server.pem"
  fi
  if [[ ! -s $PKI/server.pem ]]; then
    log "making server certificate for $LOGIN"
    openssl req -newkey rsa:2048 -nodes -keyout "$PKI/server.key" -out "$PKI/server.csr" -subj "/CN=$LOGIN" 2>/dev/null
    printf 'subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
      "$LOGIN" > "$PKI/server.ext"
    openssl x509 -req -sha256 -days 825 -in "$PKI/server.csr" -CA "$PKI/ca.pem" -CAkey "$PKI/ca.key" \
      -CAcreateserial -extfile "$PKI/server.ext" -out "$PKI/server.pem" 2>/dev/null
  fi
  if [[ ! -s $STATE/signing.key ]]; then
    openssl rand -base64 32 > "$STATE/signing.key"
  fi
  chmod 600 "$PKI"/*.key "$STATE/signing.key"
}

# The CA's files in the current user's Mono store (the store cert-sync --user writes).
mono_store_files() {
  local fp f
  fp=$(openssl x509 -in "$PKI/ca.pem" -noout -fingerprint -sha256)
  for f in "$HOME/.config/.mono/certs/Trust/"* "$HOME/.config/.mono/new-certs/Trust/"*; do
    [[ -f $f ]] || continue
    if [[ $(openssl x509 -in "$f" -noout -fingerprint -sha256 2>/dev/null ||
            openssl x509 -inform DER -in "$f" -noout -fingerprint -sha256 2>/dev/null) == "$fp" ]]; then
      echo "$f"
    fi
  done
}

trust_ca() {
  if [[ -z $(mono_store_files) ]]; then
    log "adding the local CA to Mono's trust store (cert-sync --user)"
    cert-sync --quiet --user "$PKI/ca.pem" >/dev/null
  fi
}

make_netns() {
  mkdir -p "/etc/netns/$NS"
  {
    echo "127.0.0.1 localhost"
    echo "::1 localhost ip6-localhost ip6-loopback"
    echo "127.0.1.1 $(hostname)"
    echo "127.0.0.1 $LOGIN"
  } > "/etc/netns/$NS/hosts"
  # No name server can be reached from the namespace; point lookups at loopback so they fail at once.
  echo "nameserver 127.0.0.1" > "/etc/netns/$NS/resolv.conf"
  if ! ns_exists; then
    log "creating network namespace $NS"
    ip netns add "$NS"
  fi
  ip netns exec "$NS" ip link set lo up
}

build_exe() { # project-dir exe-name: (re)build the stand-in's project, print its program's path
  mkdir -p "$STATE"
  dotnet build "$1" -nologo -v q >"$STATE/build.log" 2>&1 || { cat "$STATE/build.log" >&2; die "build of $1 failed"; }
  echo "$1/bin/Debug/net48/$2"
}

running() { # pid-file what: the process of that pid is alive and is that stand-in
  [[ -s $1 ]] && grep -qa -- "$2" "/proc/$(cat "$1")/cmdline" 2>/dev/null
}

start_servers() {
  mkdir -p "$STATE/signin" "$STATE/backend"
  if ! running "$STATE/signin/pid" signin/server.js; then
    log "starting sign-in stand-in (https://$LOGIN:443 in $NS), log $STATE/signin/server.log"
    in_ns node "$HERE/signin/server.js" --config "$HERE/signin/tenants.json" \
      --cert "$PKI/server.pem" --key "$PKI/server.key" --signing-key-file "$STATE/signing.key" \
      --host 127.0.0.1 --port 443 --pid-file "$STATE/signin/pid" \
      >>"$STATE/signin/server.log" 2>&1 </dev/null &
  fi
  if ! running "$STATE/backend/pid" DuaBackendStub.exe; then
    local exe
    exe=$(build_exe "$HERE/backend" DuaBackendStub.exe)
    log "starting backend stand-in ($BACKEND_URL in $NS), log $STATE/backend/server.log"
    in_ns mono "$exe" --url "$BACKEND_URL/" --data "$HERE/backend/data.json" --state "$STATE/backend" \
      --signing-key-file "$STATE/signing.key" --pid-file "$STATE/backend/pid" \
      >>"$STATE/backend/server.log" 2>&1 </dev/null &
  fi
  local i
  for i in $(seq 1 60); do
    if in_ns curl -sf -o /dev/null "$BACKEND_URL/api/GetVersion" &&
       in_ns curl -sf -o /dev/null --cacert "$PKI/ca.pem" "https://$LOGIN/common/discovery/instance?api-version=1.1"; then
      log "up: backend $BACKEND_URL, sign-in https://$LOGIN (namespace $NS, state $STATE)"
      return 0
    fi
    sleep 0.5
  done
  die "the stand-ins did not answer; see $STATE/signin/server.log and $STATE/backend/server.log"
}

stop_pid() { # pid-file what
  if running "$1" "$2"; then
    local pid
    pid=$(cat "$1")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
  rm -f "$1"
}

cmd_up() {
  [[ $(id -u) -eq 0 ]] || die "needs root (ip netns)"
  mkdir -p "$STATE"
  make_pki
  trust_ca
  make_netns
  start_servers
}

cmd_down() {
  stop_pid "$STATE/signin/pid" signin/server.js
  stop_pid "$STATE/backend/pid" DuaBackendStub.exe
  if ns_exists; then ip netns delete "$NS"; fi
  rm -rf "/etc/netns/$NS"
  if [[ -s $PKI/ca.pem ]]; then
    mono_store_files | while read -r f; do rm -f "$f"; done
  fi
  log "down (state kept in $STATE)"
}

cmd_status() {
  ns_exists && log "namespace $NS exists" || log "namespace $NS missing"
  running "$STATE/signin/pid" signin/server.js && log "sign-in stand-in running (pid $(cat "$STATE/signin/pid"))" || log "sign-in stand-in stopped"
  running "$STATE/backend/pid" DuaBackendStub.exe && log "backend stand-in running (pid $(cat "$STATE/backend/pid"))" || log "backend stand-in stopped"
  [[ -n $(mono_store_files 2>/dev/null) ]] && log "local CA trusted by Mono" || log "local CA not in Mono's store"
}

cmd_exec() {
  ns_exists || die "namespace $NS missing: run '$0 up' first"
  in_ns "$@"
}

cmd_provision() {
  local exe
  exe=$(build_exe "$HERE/provision" DuaProvision.exe)
  cmd_exec mono "$exe" --backend "$BACKEND_URL" "$@"
}

case "${1:-}" in
  up) shift; cmd_up ;;
  down) shift; cmd_down ;;
  status) shift; cmd_status ;;
  exec) shift; [[ $# -gt 0 ]] || die "usage: $0 exec CMD [ARGS...]"; cmd_exec "$@" ;;
  provision) shift; cmd_provision "$@" ;;
  *) die "usage: $0 up | provision --org ORGID [--days N] | exec CMD [ARGS...] | status | down" ;;
esac
