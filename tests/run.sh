#!/usr/bin/env bash
# Builds both parts and runs every test under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for p in mono-devel curl gcc openssl slapd ldap-utils libldap-dev libsasl2-dev libsasl2-modules libsqlite3-0 krb5-kdc krb5-admin-server krb5-user; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi

dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/UpdateService -nologo -v q -clp:ErrorsOnly
dotnet build stubs/SqlServer -nologo -v q -clp:ErrorsOnly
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

# slapd on 127.0.0.1:389 and :636 with the test directory.
bash tests/ldap/start.sh "$work/ldap"
pids="$pids $(cat "$work/ldap/slapd.pid")"
export LDAPTLS_CACERT="$work/ldap/cert.pem"

# SQL Server stand-ins on loopback (one reporting a 7.0 server version), and a local Kerberos realm
# for integrated sign-in.
export SQL_SERVER_PORT=${SQL_SERVER_PORT:-11433} SQL_SERVER_LEGACY_PORT=${SQL_SERVER_LEGACY_PORT:-11434}
source tests/kerberos/start.sh "$work/kerberos" "${KDC_PORT:-8888}" "$SQL_SERVER_PORT" "$SQL_SERVER_LEGACY_PORT"
pids="$pids $(cat "$work/kerberos/kdc.pid")"
for server in "$SQL_SERVER_PORT 12.0.2000" "$SQL_SERVER_LEGACY_PORT 7.0.623"; do
  read -r port version <<< "$server"
  SQL_SERVER_PORT=$port SQL_SERVER_VERSION=$version SQL_SERVER_DATA="$work/sql$port" \
    mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe > "$work/sql$port.log" 2>&1 &
  pids="$pids $!"
  for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
export MONO_IOMAP=all MONO_REGISTRY_PATH="$work/registry" METABASE_FILE="$work/metabase.xml"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml "$work/result.xml" "$@"
set -e
passed=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$work/result.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
