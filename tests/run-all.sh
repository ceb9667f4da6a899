#!/usr/bin/env bash
# Builds everything and runs all tests: the server's (dotnet test, PostgreSQL on localhost) and the
# desktop's (net48 under Mono, against the server started here on http://localhost:5218).
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build SayPlus.sln -nologo -v q
dotnet test tests/Application.Tests --no-build -nologo
dotnet test tests/Api.Tests --no-build -nologo

# The desktop's API-client tests talk to a real server, with its own database and mail pickup folder.
pickup=$(mktemp -d)
export ConnectionStrings__Default="Host=localhost;Port=5432;Database=sayplus_desktop_tests;Username=postgres;Password=postgres"
Email__PickupDirectory="$pickup" ASPNETCORE_ENVIRONMENT=Development \
  bash -c 'cd 004_Api && exec dotnet bin/Debug/net10.0/Api.dll' >"$pickup/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null http://localhost:5218/ && break
  sleep 1
done

export SAYPLUS_TEST_PICKUP="$pickup"
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe | head -n 1)
mono "$runner" tests/Desktop.Tests/bin/Debug/net48/Desktop.Tests.dll
