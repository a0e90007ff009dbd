#!/usr/bin/env bash
# Builds, then runs the tests in a private network namespace, so that the multicast group and all
# the tests' traffic stay on its own loopback.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/TelreNex.Tests
unshare -rn sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo src 127.0.0.1 &&
    dotnet test tests/TelreNex.Tests --no-build'
