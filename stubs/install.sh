#!/usr/bin/env bash
# Builds the stand-ins that the program starts or loads and installs them where it looks for them:
# the checker (and HPWSD.exe) under /HP/HP Support Framework, which is Common.HPSAPath under
# MONO_IOMAP=all, and the geo library at stubs/kernel32/libkernel32.so for LD_PRELOAD.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o kernel32/libkernel32.so kernel32/geo.c
dotnet build HPWarrantyChecker
checker="/HP/HP Support Framework/Resources/HPWarrantyCheck"
mkdir -p "$checker" "/HP/HP Support Framework/Warranty"
install -m 755 HPWarrantyChecker/bin/Debug/net48/HPWarrantyChecker.exe "$checker/HPWarrantyChecker.exe"
install -m 755 HPWarrantyChecker/bin/Debug/net48/HPWarrantyChecker.exe "/HP/HP Support Framework/Warranty/HPWSD.exe"
# Mono's Process.Start looks for the backslashed path literally in the current folder.
ln -sfn HPWarrantyChecker.exe "$checker/\\HP\\HP Support Framework\\Resources\\HPWarrantyCheck\\HPWarrantyChecker.exe"
