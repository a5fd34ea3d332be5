#!/usr/bin/env bash
# Builds Templates/BasicClean.msi (the base package that TablesManager.Persist copies and fills) from the IDT tables in BasicClean/ with msibuild (Debian package msitools).
# Usage: make-template.sh [OUTPUT.msi]   (default: bin/Templates/BasicClean.msi at the repository root)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/../../bin/Templates/BasicClean.msi}"
mkdir -p "$(dirname "$out")"
rm -f "$out"
# Summary information: title, author, template (platform;language). The program sets its own
# values and a new package code on every build.
msibuild "$out" -s "Installation Database" "Manufacturer" "Intel;1033"
msibuild "$out" -i "$here"/BasicClean/*.idt
