#!/usr/bin/env bash
# Builds SupportUtility and runs every test under Mono, on a registry store of its own. The Core DB
# steps need the Kerberos sign-in and the SQL Server stand-in: both are started here and stopped by
# their pid at the end.
set -eu
cd "$(dirname "$0")"
work=$(mktemp -d)
export MONO_IOMAP=all MONO_REGISTRY_PATH="$work/registry" SQLSERVER_DATA="$work/sqlserver"

bash stubs/SqlServer/kerberos.sh "$work/kerberos"
trap 'kill $(cat "$work/kerberos/krb5kdc.pid") ${standin:-}' EXIT
dotnet build stubs/SqlServer/SqlServerStandIn.csproj
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll "$SQLSERVER_DATA" stubs/SqlServer/seed.sql &
standin=$!
until (echo > /dev/tcp/127.0.0.1/1433) 2> /dev/null; do sleep 0.2; done

dotnet test tests/SupportUtility.Tests.csproj
