#!/usr/bin/env bash
# Starts the processor's REST API stand-in, then the host example that loads the driver.
# Arguments are configuration values for the CreateDriverInstance step, e.g. Latitude=51.5 Longitude=-0.12
set -euo pipefail
cd "$(dirname "$0")"
dotnet build HomeAway.sln -nologo -v q
log=$(mktemp)
dotnet stubs/ProcessorApi/bin/Debug/net10.0/ProcessorApi.dll > "$log" 2>&1 &
api=$!
trap 'kill $api 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do grep -q ready "$log" && break; sleep 0.2; done
cat "$log"
mono example/HomeAwayHost/bin/Debug/net472/HomeAwayHost.exe "$@"
