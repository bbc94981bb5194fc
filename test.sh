#!/usr/bin/env bash
# Builds every project, starts the SQL Server stand-ins the tests need (a default instance and an
# Express one), runs the tests against them and stops them.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:$HOME/.dotnet/tools"
dotnet build CDC.slnx
server=stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll
dotnet $server --port 14330 & default=$!
dotnet $server --port 14331 --edition Express --instance SQLEXPRESS & express=$!
trap 'kill $default $express' EXIT
for port in 14330 14331; do
  until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
export CDC_SERVER=localhost,14330 CDC_EXPRESS_SERVER=localhost,14331
dotnet test test/test.csproj --no-build
