#!/usr/bin/env bash
# Builds both parts and runs every test under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for p in mono-devel curl gcc openssl slapd ldap-utils libldap-dev libsasl2-dev libsasl2-modules; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi

dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/UpdateService -nologo -v q -clp:ErrorsOnly
# WLdap32 replacement, found by Mono beside the assemblies as libWLdap32.so.
gcc -shared -fPIC -O2 -o tests/bin/Debug/net48/libWLdap32.so stubs/WLdap32.c -ldl
work=$(mktemp -d)
pids=""
trap 'kill $pids 2>/dev/null || true' EXIT

# Update-service stand-in on loopback, serving the test catalog.
export UPDATE_SERVICE_PORT=${UPDATE_SERVICE_PORT:-8731} UPDATE_SERVICE_URL="http://127.0.0.1:${UPDATE_SERVICE_PORT:-8731}/"
mono stubs/UpdateService/bin/Debug/net48/UpdateService.exe tests/data/updates/catalog.xml > "$work/update-service.log" 2>&1 &
pids="$pids $!"
for i in $(seq 50); do curl -s -o /dev/null "$UPDATE_SERVICE_URL" && break; sleep 0.2; done

# slapd on 127.0.0.1:389 and :636 with the test directory (a packaged slapd that apt started is stopped first).
pkill -x slapd && sleep 1 || true
bash tests/ldap/start.sh "$work/ldap"
pids="$pids $(cat "$work/ldap/slapd.pid")"
export LDAPTLS_CACERT="$work/ldap/cert.pem"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$work/registry" METABASE_FILE="$work/metabase.xml"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml "$work/result.xml" "$@"
set -e
passed=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
