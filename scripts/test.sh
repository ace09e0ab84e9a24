#!/bin/bash
# Builds the solution and runs all tests, with the hosts they need started on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/env.sh
# Hosts that were already up (a developer's) are left running; hosts started here are stopped.
if ! (exec 3<>"/dev/tcp/127.0.0.1/$REDIS_PORT") 2>/dev/null; then trap 'bash scripts/hosts.sh stop' EXIT; fi
bash scripts/hosts.sh start
dotnet build Backend.sln
dotnet test tests --no-build
