#!/usr/bin/env bash
# Starts EFTServer.exe under Mono: installs what is missing, builds, and runs it under Xvfb when
# there is no DISPLAY.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-devel libgdiplus xvfb >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libgdiplus xvfb
fi
dotnet build 005_EFTServer/EFTServer.csproj -v q -nologo
cd bin
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1024x768x24" mono EFTServer.exe "$@"
fi
exec mono EFTServer.exe "$@"
