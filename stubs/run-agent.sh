#!/usr/bin/env bash
# Starts the agent here with what it needs from stubs/: the stand-in backend on 127.0.0.1:5080
# (stubs/backend), the stand-ins for the Windows tools (stubs/bin: CiTool.exe, reagentc.exe,
# cmd.exe) first on PATH, and stubs/agent-settings.json as the agent's settings file when the agent
# has none yet. Both stop together.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
settings=/usr/share/RALVIDOR/config.json
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cp "$root/stubs/agent-settings.json" "$settings"
fi
dotnet build --nologo -v q "$root/stubs/backend/Backend.csproj" >/dev/null
dotnet run --no-build --project "$root/stubs/backend/Backend.csproj" -- --urls http://127.0.0.1:5080 &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
export PATH="$root/stubs/bin:$PATH"
dotnet run --project "$root/src/ValbeLor.csproj" -- "$@"
