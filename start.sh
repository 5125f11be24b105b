#!/usr/bin/env bash
# Starts the stand-ins of stubs/ and then the service, from the repository root, as root (the
# service listens on 443). Arguments go to the stand-ins, such as --UpdateVersion=2.0.0.0.
set -euo pipefail
cd "$(dirname "$0")"
command -v netstat >/dev/null || { apt-get update && apt-get install -y net-tools; }
if [ ! -f certs/server.pfx ]; then
  mkdir -p certs
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
    -keyout certs/server.key -out certs/server.crt
  openssl pkcs12 -export -in certs/server.crt -inkey certs/server.key -passout pass:stand-in -out certs/server.pfx
fi
dotnet build stubs/StandIns -c Release -v q -nologo
dotnet build src -c Release -v q -nologo
dotnet stubs/StandIns/bin/Release/net10.0/StandIns.dll "$@" &
trap 'kill $! 2>/dev/null' EXIT
until curl -s http://127.0.0.1:5480/ip >/dev/null; do sleep 0.5; done
dotnet src/bin/Release/net10.0/O365Service.dll
