#!/usr/bin/env bash
# Builds Norneto and its tests and runs them under Mono in a virtual display, with the
# stand-ins of stubs/ and a fresh home folder (settings, licence and play time live there).
set -e
cd "$(dirname "$0")/.."
root=$(pwd)
export HOME=$(mktemp -d) XDG_CONFIG_HOME= MONO_IOMAP=all
export XDG_CONFIG_HOME="$HOME/.config"
export PATH="$root/stubs/bin:$PATH" NORNETO_NET_HOST=127.0.0.1
export WIN32_STUB_LOG="$HOME/win32.log" ALSA_CONFIG_PATH="$root/stubs/asoundrc"
exec xvfb-run -a dotnet test "$root/tests/Norneto.Tests.csproj" "$@"
