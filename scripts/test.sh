#!/bin/bash
# Builds everything, starts the program and its services (scripts/start.sh), runs every test,
# then stops them.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
trap 'bash scripts/stop.sh' EXIT
# Each test run starts from empty databases and data folders.
bash scripts/stop.sh
rm -rf "${PLATFORMSYNC_RUN:-/tmp/platformsync-run}"
bash scripts/start.sh
dotnet test tests/PlatformSync.Tests --no-build
