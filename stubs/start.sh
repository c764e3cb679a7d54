#!/usr/bin/env bash
# Installs what the tests and the example need where it is missing (Mono, MariaDB), starts MariaDB
# with the POS database and its login, and starts the stand-ins in the background. Idempotent.
set -euo pipefail
cd "$(dirname "$0")"
set -a; . ./stubs.conf; set +a

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
[ -e "/usr/share/zoneinfo/$SERVICE_TZ" ] || missing+=(tzdata)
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

# wsdl_ok PORT: true when the RetailService stand-in on PORT serves its WSDL
wsdl_ok() {
  (exec 3<>"/dev/tcp/$SERVICE_HOST/$1" && printf 'GET /RetailService.asmx?wsdl HTTP/1.0\r\n\r\n' >&3 && head -1 <&3 | grep -q ' 200 ') 2>/dev/null
}

# start_service PORT [TZ]: one RetailService stand-in, unless it already runs
start_service() {
  wsdl_ok "$1" && return
  (export SERVICE_PORT=$1; [ -z "${2:-}" ] || export TZ=$2
   nohup mono RetailService/bin/RetailService.exe > "logs/RetailService-$1.log" 2>&1 &)
  for _ in $(seq 1 60); do wsdl_ok "$1" && return; sleep 0.5; done
  cat "logs/RetailService-$1.log"; echo "RetailService stand-in did not start" >&2; exit 1
}

if ! wsdl_ok "$SERVICE_PORT" || ! wsdl_ok "$SERVICE_TZ_PORT"; then
  dotnet build RetailService/RetailService.csproj -v q -nologo
  start_service "$SERVICE_PORT"
  # The second one runs in the back office's other time zone, for the tests of the time zone adjustment.
  start_service "$SERVICE_TZ_PORT" "$SERVICE_TZ"
fi
