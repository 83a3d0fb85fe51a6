#!/bin/bash
# Starts the tray as its users do, against the stand-ins: the hosts of stubs/hosts.sh, stubs/bin
# first on PATH (cmd.exe, sc.exe, netstat.exe, msiexec.exe, winget.exe, explorer.exe) and a scratch
# home (TORLENIX_HOME, default /tmp/torlenix-home; HOME too, so Mono's registry lives there) whose
# tray.json points at those hosts.
# Usage: bash stubs/start.sh [--silent] [--start-server]   (after dotnet build; needs an X display)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
home="${TORLENIX_HOME:-/tmp/torlenix-home}"
eval "$(bash "$here/hosts.sh")"
mkdir -p "$home/config/elvarix-mcp" "$home/data" "$home/npm-global"
export XDG_CONFIG_HOME="$home/config" XDG_DATA_HOME="$home/data"
export npm_config_prefix="$home/npm-global" SC_SERVICES="$home/sc-services" EXPLORER_LOG="$home/explorer.log"
export HOME="$home" PATH="$here/bin:$PATH"
python3 - "$XDG_CONFIG_HOME/elvarix-mcp/tray.json" <<'PY'
import json, os, sys
path = sys.argv[1]
config = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
config.update(NpmRegistry=os.environ["TORLENIX_NPM_REGISTRY"], NodeMirror=os.environ["TORLENIX_MIRROR"],
              PythonMirror=os.environ["TORLENIX_MIRROR"])
json.dump(config, open(path, "w", encoding="utf-8"), ensure_ascii=False)
PY
exec mono "$here/../bin/Debug/net48/TorleNix.exe" "$@"
