#!/usr/bin/env bash
# Builds src and tests, builds the stand-ins of stubs/ beside the tests, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || [ ! -e /usr/share/zoneinfo/Asia/Shanghai ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete tzdata
fi
dotnet build tests/DesktopApp.Tests.csproj
out=tests/bin/Debug/net48
gcc -shared -fPIC -O2 -Wall -o "$out/libsetupapi.so" stubs/win32.c
for name in cfgmgr32 advapi32; do ln -sf libsetupapi.so "$out/lib$name.so"; done
export TZDIR="$PWD/stubs/zoneinfo" PATH="$PWD/stubs:$PATH" MONO_REGISTRY_PATH="$(mktemp -d)"
# Mono looks for kernel32.dll in its own process (__Internal), so the stand-in is preloaded there too.
LD_PRELOAD="$PWD/$out/libsetupapi.so" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$out/DesktopApp.Tests.dll" -noshadow
