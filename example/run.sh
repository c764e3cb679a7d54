#!/usr/bin/env bash
# Runs the example with a settings file (example/Direct.xml or example/WebService.xml): starts the
# stand-ins, makes the example's table and procedure (example.sql), builds the example and runs it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start.sh
set -a; . stubs/stubs.conf; set +a
mariadb "$POS_DATABASE" < example/example.sql
build=$(dotnet build example/Example.csproj -v q -nologo) || { echo "$build"; exit 1; }
mono example/bin/Debug/net48/Example.exe "$1"
