#!/usr/bin/env bash
# Builds the launcher, the stand-ins in stubs/ and the tests; `./build.sh test` then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RalroTix.Tests.csproj -nologo -v q
# Under Mono, kernel32's AttachConsole goes to the stand-in in stubs/kernel32, mapped by the exe's .config.
for out in src/bin/Debug/net48 tests/bin/Debug/net48; do
  gcc -shared -fPIC -o "$out/libkernel32stub.so" stubs/kernel32/kernel32.c
  cp stubs/kernel32/RalroTix.exe.config "$out/"
done
if [ "${1:-}" = test ]; then
  runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
  MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/RalroTix.Tests.dll -parallel none
fi
