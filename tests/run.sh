#!/usr/bin/env bash
# Builds both parts and runs every test under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for p in mono-devel; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi

dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
work=$(mktemp -d)
export MONO_IOMAP=all MONO_REGISTRY_PATH="$work/registry" METABASE_FILE="$work/metabase.xml"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml "$work/result.xml" "$@"
set -e
total=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
echo "$total passed, $failed failed"
[ "$failed" = 0 ]
