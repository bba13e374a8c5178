#!/usr/bin/env bash
# Starts the agent here with what it needs from stubs/: the stand-ins for the Windows tools
# (stubs/bin: CiTool.exe, reagentc.exe, cmd.exe) first on PATH, and stubs/agent-settings.json as the
# agent's settings file when the agent has none yet.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
settings=/usr/share/RALVIDOR/config.json
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cp "$root/stubs/agent-settings.json" "$settings"
fi
export PATH="$root/stubs/bin:$PATH"
exec dotnet run --project "$root/src/ValbeLor.csproj" -- "$@"
