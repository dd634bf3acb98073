#!/usr/bin/env bash
# The cloud destination's tests run the real rclone (Debian's package) against a local remote of their own.
# The schtasks stand-in (stubs/schtasks) needs only python3; the tests put it first on their own PATH.
set -euo pipefail
command -v rclone >/dev/null || { DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rclone >/dev/null; }
rclone version | head -1
