#!/bin/bash
# Builds everything and runs the tests against the stand-ins (needs an X display: DISPLAY, or Xvfb).
set -e
cd "$(dirname "$0")"
./build.sh
./start.sh tests/bin/Debug/net48/RDSSessionManager.Tests.exe
