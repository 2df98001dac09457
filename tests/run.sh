#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb, with a home and a registry of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build JalveVo.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
work=$(mktemp -d)
mkdir -p "$work/home" "$work/registry"
# A display of its own: Xvfb picks a free number and tells it.
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3> "$work/display" 2> /dev/null &
xvfb=$!
until [ -s "$work/display" ]; do sleep 0.1; done
set +e
DISPLAY=":$(cat "$work/display")" HOME="$work/home" MONO_REGISTRY_PATH="$work/registry" mono "$runner" tests/JalveVo.Tests/bin/Debug/net48/JalveVo.Tests.dll -noshadow "$@" | tee "$work/out.txt"
status=${PIPESTATUS[0]}
set -e
# The runner's summary as the plain closing line: "N passed, N failed".
awk -F'[:,] *' '/Total: /{ for (i = 1; i < NF; i++) { if ($i ~ /Total$/) t = $(i + 1); if ($i ~ /Errors$/) e = $(i + 1); if ($i ~ /Failed$/) f = $(i + 1) } }
  END { if (t != "") print t - f - e " passed, " f + e " failed" }' "$work/out.txt"
kill "$xvfb"
rm -rf "$work"
exit "$status"
