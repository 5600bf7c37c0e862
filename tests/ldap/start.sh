#!/usr/bin/env bash
# Starts slapd on loopback (389 plain, 636 SSL with a self-signed certificate made here) with the
# test directory; WORK is a fresh folder for its data. The client trusts the certificate through
# LDAPTLS_CACERT=WORK/cert.pem.
set -euo pipefail
dir=$(cd "$(dirname "$0")" && pwd)
work=$1
mkdir -p "$work/db"
# libldap checks the certificate against the canonical name of the host it reached.
names="DNS:localhost,DNS:$(hostname),IP:127.0.0.1"
for n in $(awk '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) print $i }' /etc/hosts); do names="$names,DNS:$n"; done
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost \
  -addext "subjectAltName=$names" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
sed "s|@DIR@|$dir|g; s|@WORK@|$work|g" "$dir/slapd.conf" > "$work/slapd.conf"
slapadd -q -f "$work/slapd.conf" -l "$dir/directory.ldif"
slapd -f "$work/slapd.conf" -h "ldap://127.0.0.1:389/ ldaps://127.0.0.1:636/"
for i in $(seq 50); do ldapwhoami -x -H ldap://127.0.0.1:389 >/dev/null 2>&1 && exit 0; sleep 0.2; done
echo "slapd did not start" >&2; exit 1
