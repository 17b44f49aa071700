#!/bin/bash
# Stand-in for Active Directory: OpenLDAP's slapd on 127.0.0.1 (port $AD_PORT, default 3890)
# with the sample domain dc=toolkit,dc=test loaded into a fresh database each time.
# Bind as cn=admin,dc=toolkit,dc=test with the password "secret".
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/ad-standin
[ -f $run/slapd.pid ] && kill "$(cat $run/slapd.pid)" 2>/dev/null && sleep 1
rm -rf $run && mkdir -p $run/db
cat > $run/slapd.conf <<CONF
include /etc/ldap/schema/core.schema
include $here/ad.schema
pidfile $run/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=toolkit,dc=test"
rootdn "cn=admin,dc=toolkit,dc=test"
rootpw secret
directory $run/db
CONF
slapadd -f $run/slapd.conf -l "$here/sample.ldif"
slapd -f $run/slapd.conf -h "ldap://127.0.0.1:${AD_PORT:-3890}/"
