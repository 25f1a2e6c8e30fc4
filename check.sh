#!/usr/bin/env bash
# Builds everything and runs every test: bash check.sh (on a clean checkout; see README.md).
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:$HOME/.dotnet/tools"
# The agent's screen control and its suite need an X display: without one, a virtual one. Without
# -noreset, Xvfb resets (and re-centres the pointer) each time its last client disconnects.
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x800x24 -noreset >/dev/null 2>&1 &
  xvfb=$!; trap 'kill $xvfb 2>/dev/null || true' EXIT; export DISPLAY=:99; sleep 1
fi
# The handoff test runs the published single-file updater, as the desktop app does.
dotnet publish 002_CockpitUpdates -c Release --use-current-runtime -p:PublishSingleFile=true --self-contained false -o out/updater
dotnet build stubs/ReleaseServer
dotnet test tests
# The agent's own self-check suites; it exits non-zero when either fails.
dotnet run --project 001_CockpitLocal -- --test
