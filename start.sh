#!/usr/bin/env bash
# Starts the built program under Mono with the stand-ins: start.sh install
here="$(cd "$(dirname "$0")" && pwd)"
MONO_IOMAP=all LD_PRELOAD="$here/stubs/kernel32/libkernel32.so" exec mono "$here/src/bin/Debug/net48/WarrantyObjectChecker.exe" "$@"
