#!/usr/bin/env bash
# Sets up the databases (db.sh), builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash db.sh
dotnet build Security.slnx
dotnet test tests/Jalvavik.Api.Auth.Identity.Tests.csproj --no-build
