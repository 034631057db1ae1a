#!/usr/bin/env bash
# Builds the user32 stand-in and both projects, then runs the tests under Mono and Xvfb with a
# fresh HOME, so the registry and the folders that the tests touch are their own.
set -euo pipefail
cd "$(dirname "$0")"

gcc -shared -fPIC -Wall -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c -lpthread
dotnet build tests/TaskbarDock.Tests/TaskbarDock.Tests.csproj

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
test_home=$(mktemp -d)
trap 'rm -rf "$test_home"' EXIT

env -u XDG_CONFIG_HOME HOME="$test_home" LD_LIBRARY_PATH="$PWD/stubs/user32" \
  xvfb-run -a mono "$runner" tests/TaskbarDock.Tests/bin/Debug/net48/TaskbarDock.Tests.dll -parallel none
