#!/bin/bash
# Builds everything, starts the program and its services (scripts/start.sh), runs every test,
# then stops them.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
trap 'bash scripts/stop.sh' EXIT
bash scripts/start.sh
dotnet test tests/PlatformSync.Tests --no-build
