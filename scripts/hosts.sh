#!/bin/bash
# Starts/stops the local test hosts (redis, s3rver, docker-registry) on 127.0.0.1.
# Usage: scripts/hosts.sh start|stop    State and logs: /tmp/backend-hosts
set -euo pipefail
R=${REDIS_PORT:-6390} S=${S3_PORT:-4569} B=${S3_BUCKET:-backend-test} G=${REGISTRY_PORT:-5055}
D=/tmp/backend-hosts
HERE=$(cd "$(dirname "$0")" && pwd)

running() { [ -f "$D/$1.pid" ] && kill -0 "$(cat "$D/$1.pid")" 2>/dev/null; }

wait_for() { # name command...
  local n=$1; shift
  for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return 0; sleep 0.5; done
  echo "hosts.sh: $n did not answer; see $D/$n.log" >&2; tail -20 "$D/$n.log" >&2 || true; exit 1
}

install() {
  local pkgs=()
  command -v curl >/dev/null || pkgs+=(curl)
  [ -x /usr/bin/python3 ] || pkgs+=(python3)
  command -v redis-server >/dev/null || pkgs+=(redis-server)
  command -v skopeo >/dev/null || pkgs+=(skopeo)
  command -v docker-registry >/dev/null || pkgs+=(docker-registry)
  if [ ${#pkgs[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq && apt-get install -y -qq "${pkgs[@]}" >/dev/null
  fi
  command -v s3rver >/dev/null || npm i -g s3rver >/dev/null
  command -v yarn >/dev/null || npm i -g yarn@1.22.22 >/dev/null
}

start() {
  install
  mkdir -p "$D/s3" "$D/registry"
  if ! running redis; then
    redis-server --port "$R" --bind 127.0.0.1 --daemonize yes --save '' --appendonly no \
      --dir "$D" --pidfile "$D/redis.pid" --logfile "$D/redis.log"
  fi
  wait_for redis redis-cli -p "$R" ping

  if ! running s3rver; then
    nohup s3rver -d "$D/s3" -a 127.0.0.1 -p "$S" --configure-bucket "$B" >"$D/s3rver.log" 2>&1 </dev/null &
    echo $! >"$D/s3rver.pid"
  fi
  wait_for s3rver curl -sf "http://127.0.0.1:$S/$B"

  if ! running registry; then
    cat >"$D/registry.yml" <<YML
version: 0.1
log:
  level: warn
storage:
  filesystem:
    rootdirectory: $D/registry
  delete:
    enabled: true
http:
  addr: 127.0.0.1:$G
YML
    nohup docker-registry serve "$D/registry.yml" >"$D/registry.log" 2>&1 </dev/null &
    echo $! >"$D/registry.pid"
  fi
  wait_for registry curl -sf "http://127.0.0.1:$G/v2/"

  REGISTRY_PORT=$G bash "$HERE/test-image.sh"
  echo "hosts up: redis $R, s3 $S/$B, registry $G"
}

stop() {
  for n in redis s3rver registry; do
    if running $n; then
      p=$(cat "$D/$n.pid"); kill "$p"
      for _ in $(seq 40); do kill -0 "$p" 2>/dev/null || break; sleep 0.25; done
    fi
    rm -f "$D/$n.pid"
  done
  echo "hosts stopped"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
