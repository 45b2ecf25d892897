#!/usr/bin/env bash
# Starts EFTServer.exe under Mono: installs what is missing, builds everything (the plug-ins and
# stubs/ too), starts the device stand-ins in the background and runs the program under Xvfb when
# there is no DISPLAY.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-devel libgdiplus xvfb >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libgdiplus xvfb
fi
dotnet build EFTServer.sln -v q -nologo
cd bin
export MONO_IOMAP=all
# Device stand-ins, each on its default port (README, "Stand-ins").
pgrep -f "mono Vx820Device.exe" >/dev/null || (mono Vx820Device.exe > /tmp/Vx820Device.log 2>&1 &)
pgrep -f "mono TlvDevice.exe" >/dev/null || (mono TlvDevice.exe > /tmp/TlvDevice.log 2>&1 &)
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1024x768x24" mono EFTServer.exe "$@"
fi
exec mono EFTServer.exe "$@"
