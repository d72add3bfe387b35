#!/usr/bin/env bash
# Sign-in for Integrated Security (Mono's SqlClient signs in by Kerberos): a loopback realm with
# Debian's krb5-kdc, krb5-admin-server and krb5-user. Writes /etc/krb5.conf, keeps the KDC's
# database in the folder given, starts the KDC (its pid in <folder>/krb5kdc.pid), takes root's
# ticket from a keytab into the default cache and caches the ticket for MSSQLSvc/localhost.
set -eu
dir=$(realpath -m "$1")
realm=SUPPORTUTILITY.TEST
mkdir -p "$dir"
cat > /etc/krb5.conf <<EOF
[libdefaults]
    default_realm = $realm
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
[realms]
    $realm = {
        kdc = 127.0.0.1:88
    }
EOF
cat > "$dir/kdc.conf" <<EOF
[realms]
    $realm = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
        kdc_ports = 88
        kdc_tcp_ports = 88
    }
EOF
export KRB5_KDC_PROFILE="$dir/kdc.conf"
kdb5_util create -s -r "$realm" -P "$(head -c 24 /dev/urandom | base64)" > /dev/null
kadmin.local -q "addprinc -randkey root" > /dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost" > /dev/null 2>&1
kadmin.local -q "ktadd -k $dir/root.keytab root" > /dev/null
krb5kdc -P "$dir/krb5kdc.pid"
kinit -k -t "$dir/root.keytab" root
kvno -S MSSQLSvc localhost
