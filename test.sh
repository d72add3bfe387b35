#!/usr/bin/env bash
# Builds SupportUtility and runs every test under Mono, on a registry store of its own.
set -eu
cd "$(dirname "$0")"
work=$(mktemp -d)
export MONO_IOMAP=all MONO_REGISTRY_PATH="$work/registry"
dotnet test tests/SupportUtility.Tests.csproj
