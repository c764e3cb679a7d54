#!/usr/bin/env bash
# Installs what the tests need where it is missing (Mono); idempotent.
set -euo pipefail

if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
