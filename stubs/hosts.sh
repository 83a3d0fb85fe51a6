#!/bin/bash
# Starts the hosts that stand in for the internet on 127.0.0.1 and prints, as shell exports, the
# settings that point at them:
# - npm registry: verdaccio 6.8 (no uplinks) with the @elvarix/mcp stand-in published at 1.0.0 and 1.1.0;
# - download mirror (python3 -m http.server): the Node.js zip (node.exe/npm.cmd = stubs/forward.cs),
#   the Node.js MSI (placeholder) and the Python installer (stubs/python-installer.cs);
# - pip find-links folder: the elvarix-dwg-kb stand-in at 0.1.0 and 0.2.0.
# Usage: eval "$(bash stubs/hosts.sh)". Earlier copies of these hosts are stopped first.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state="${TORLENIX_HOSTS:-/tmp/torlenix-hosts}"
registry_port="${TORLENIX_REGISTRY_PORT:-4873}"
mirror_port="${TORLENIX_MIRROR_PORT:-8765}"
registry="http://127.0.0.1:$registry_port"
mirror="http://127.0.0.1:$mirror_port"

for pidfile in "$state"/*.pid; do
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
done
rm -rf "$state" && mkdir -p "$state/verdaccio" "$state/mirror/v22.12.0" "$state/mirror/3.12.8" "$state/pip" "$state/zip/node-v22.12.0-win-x64"

wait_for() { for _ in $(seq 100); do curl -fs "$1" >/dev/null && return 0; sleep 0.2; done; echo "hosts.sh: $1 did not answer" >&2; return 1; }

# npm registry
command -v verdaccio >/dev/null || npm install -g verdaccio@6.8.0 >&2
cp "$here/verdaccio.yaml" "$state/verdaccio/config.yaml"
setsid verdaccio --config "$state/verdaccio/config.yaml" --listen "127.0.0.1:$registry_port" > "$state/verdaccio.log" 2>&1 < /dev/null &
echo $! > "$state/verdaccio.pid"
wait_for "$registry/-/ping"
token=$(curl -fs -X PUT -H 'Content-Type: application/json' -d '{"name":"tray","password":"tray-pass"}' \
  "$registry/-/user/org.couchdb.user:tray" | python3 -c 'import json,sys; print(json.load(sys.stdin)["token"])')
echo "//127.0.0.1:$registry_port/:_authToken=$token" > "$state/npmrc"
for version in 1.0.0 1.1.0; do
  rm -rf "$state/package" && cp -r "$here/elvarix-mcp" "$state/package"
  python3 - "$state/package/package.json" "$version" <<'PY'
import json, sys
path, version = sys.argv[1], sys.argv[2]
data = json.load(open(path))
data["version"] = version
json.dump(data, open(path, "w"), indent=2)
PY
  (cd "$state/package" && npm publish --registry "$registry" --userconfig "$state/npmrc" >&2)
done

# download mirror
mcs -out:"$state/zip/node-v22.12.0-win-x64/node.exe" "$here/forward.cs" >&2
cp "$state/zip/node-v22.12.0-win-x64/node.exe" "$state/zip/node-v22.12.0-win-x64/npm.cmd"
(cd "$state/zip" && zip -qr "$state/mirror/v22.12.0/node-v22.12.0-win-x64.zip" node-v22.12.0-win-x64)
echo "placeholder for the Node.js v22.12.0 MSI (msiexec.exe is a stand-in too)" > "$state/mirror/v22.12.0/node-v22.12.0-x64.msi"
mcs -out:"$state/mirror/3.12.8/python-3.12.8-amd64.exe" "$here/python-installer.cs" >&2
setsid python3 -m http.server "$mirror_port" --bind 127.0.0.1 --directory "$state/mirror" > "$state/mirror.log" 2>&1 < /dev/null &
echo $! > "$state/mirror.pid"
wait_for "$mirror/v22.12.0/node-v22.12.0-x64.msi"

# pip find-links folder
for version in 0.1.0 0.2.0; do python3 "$here/elvarix-dwg-kb/build_wheel.py" "$version" "$state/pip"; done

echo "export TORLENIX_NPM_REGISTRY=$registry"
echo "export TORLENIX_MIRROR=$mirror"
echo "export PIP_NO_INDEX=1"
echo "export TORLENIX_MIRROR_DIR=$state/mirror"
echo "export PIP_FIND_LINKS=$state/pip"
