#!/usr/bin/env bash
# Builds everything and runs the tests, after starting the servers they need (scripts/servers.sh).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/servers.sh start
dotnet test RentaRel.sln
