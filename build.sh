#!/usr/bin/env bash
# Builds the whole solution (and the native stand-ins in stubs/) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MSIGenerator.sln -nologo -v:minimal
cd bin/Tests
MONO_IOMAP=all mono runner/xunit.console.exe MSIGenerator.Tests.dll -parallel none
