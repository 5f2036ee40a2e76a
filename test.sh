#!/bin/bash
# Builds everything, then runs the xunit tests under Mono; the HTTP tests start the program themselves with start.sh.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
dotnet build "$ROOT/Backend.sln" -nologo -v q
dotnet test "$ROOT/tests/Backend.Tests.csproj" --no-build -nologo "$@"
