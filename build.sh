#!/usr/bin/env bash
# Builds the whole solution (and the native stand-ins in stubs/) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
# stubs/msi: the stand-in for msi.dll (over Debian's libmsi); the .dll.config dllmaps point Mono at it.
mkdir -p bin/Tests
gcc -shared -fPIC -O2 -Wall -o bin/libmsidll.so stubs/msi/msi.c $(pkg-config --cflags --libs libmsi-1.0)
cp bin/libmsidll.so bin/Tests/
dotnet build MSIGenerator.sln -nologo -v:minimal
cd bin/Tests
MONO_IOMAP=all mono runner/xunit.console.exe MSIGenerator.Tests.dll -parallel none -noshadow
