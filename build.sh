#!/usr/bin/env bash
# Builds the whole solution (and the native stand-ins in stubs/) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
# stubs/msi: the stand-in for msi.dll (over Debian's libmsi); the .dll.config dllmaps point Mono at it.
mkdir -p bin/Tests
gcc -shared -fPIC -O2 -Wall -o bin/libmsidll.so stubs/msi/msi.c $(pkg-config --cflags --libs libmsi-1.0)
cp bin/libmsidll.so bin/Tests/
dotnet build MSIGenerator.sln -nologo -v:minimal
# The template MSI that a profile's BasicMSIPath names, built from its .idt tables.
BusinessLayer/Templates/make-template.sh bin/Templates/BasicClean.msi
BusinessLayer/Templates/make-template.sh bin/Tests/Templates/BasicClean.msi
# Stand-ins for the tools the program runs: 7z.exe where SevenZip looks for it, MsmApply.exe in the program
# folder, makecab.exe on PATH.
for dir in bin bin/Tests; do
  cp stubs/MsmApply/MsmApply.exe "$dir/MsmApply.exe"
  for arch in x64 x32; do
    mkdir -p "$dir/Tools/7Zip/$arch"
    cp stubs/7zip/7z.exe "$dir/Tools/7Zip/$arch/7z.exe"
  done
done
export PATH="$PWD/stubs/makecab:$PATH"
cd bin/Tests
MONO_IOMAP=all mono runner/xunit.console.exe MSIGenerator.Tests.dll -parallel none -noshadow
