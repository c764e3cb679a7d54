#!/usr/bin/env bash
# Installs what the tests and the example need where it is missing (Mono, MariaDB), starts MariaDB
# with the POS database and its login, and starts the stand-ins in the background. Idempotent.
set -euo pipefail
cd "$(dirname "$0")"
set -a; . ./stubs.conf; set +a

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

mariadb -e 'SELECT 1' >/dev/null 2>&1 || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$POS_DATABASE\`;
  CREATE USER IF NOT EXISTS '$POS_USER'@'localhost' IDENTIFIED BY '$POS_PASSWORD';
  GRANT ALL PRIVILEGES ON *.* TO '$POS_USER'@'localhost';"

mkdir -p logs
# port_open PORT: true when something accepts connections on SQL_HOST:PORT
port_open() { (exec 3<>"/dev/tcp/$SQL_HOST/$1") 2>/dev/null; }

if ! port_open "$SQL_PORT"; then
  dotnet build SqlServer/SqlServer.csproj -c Release -o SqlServer/bin/out -v q -nologo
  nohup dotnet SqlServer/bin/out/SqlServer.dll > logs/SqlServer.log 2>&1 &
  for _ in $(seq 1 60); do port_open "$SQL_PORT" && break; sleep 0.5; done
  port_open "$SQL_PORT" || { cat logs/SqlServer.log; echo "SQL Server stand-in did not start" >&2; exit 1; }
fi
