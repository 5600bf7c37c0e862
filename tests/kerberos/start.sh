#!/usr/bin/env bash
# A local MIT Kerberos realm standing in for the Windows domain sign-in: a KDC on 127.0.0.1, the
# running user with a ticket, and the SQL Server stand-ins' service principals.
#   source tests/kerberos/start.sh WORK KDC_PORT SQL_PORT...   (exports KRB5_CONFIG, KRB5_KDC_PROFILE, KRB5CCNAME)
krb_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
krb_work=$1 kdc_port=$2
shift 2
mkdir -p "$krb_work"
touch "$krb_work/kadm5.acl"
for f in krb5.conf kdc.conf; do sed "s|@WORK@|$krb_work|g; s|@KDC_PORT@|$kdc_port|g" "$krb_dir/$f" > "$krb_work/$f"; done
export KRB5_CONFIG="$krb_work/krb5.conf" KRB5_KDC_PROFILE="$krb_work/kdc.conf" KRB5CCNAME="FILE:$krb_work/ccache"
kdb5_util create -s -r TEST.LOCAL -P master-password >/dev/null 2>&1
kadmin.local -q "addprinc -pw user-password $(whoami)" >/dev/null 2>&1
for port in "$@"; do kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$port" >/dev/null 2>&1; done
krb5kdc -P "$krb_work/kdc.pid"
for i in $(seq 25); do echo user-password | kinit "$(whoami)" >/dev/null 2>&1 && break; sleep 0.2; done
klist -s
