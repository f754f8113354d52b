#!/usr/bin/env bash
# Stand-in directory for this project's AD scan (tests and start): starts Debian's OpenLDAP slapd
# on 127.0.0.1:<port> (default 3389) with a fresh mdb database in a temporary folder, loaded from
# directory.ldif (schema ad.schema, root DSE rootdse.ldif), and waits until it answers.
#   stubs/ldap/start-slapd.sh [port]     stop: kill "$(cat /tmp/ldap-stub-<port>/slapd.pid)"
# Scan account: CN=svc-scan,CN=Users,DC=corp,DC=example,DC=com / Scan-Pass-1 (read only).
# Writer (tests that change entries): CN=Administrator,CN=Users,DC=corp,DC=example,DC=com / Admin-Pass-1.
set -euo pipefail
PATH="$PATH:/usr/sbin"
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-3389}"
run="/tmp/ldap-stub-$port"
if [ -f "$run/slapd.pid" ]; then
  old="$(cat "$run/slapd.pid")"
  kill "$old" 2>/dev/null || true
  for _ in $(seq 50); do kill -0 "$old" 2>/dev/null || break; sleep 0.1; done
fi
rm -rf "$run" && mkdir -p "$run/db"
cat > "$run/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $run/slapd.pid
rootDSE $here/rootdse.ldif
access to dn.base="" by * read
access to attrs=userPassword by anonymous auth by * none
access to * by users read by * none
# a size limit as AD's MaxPageSize, scaled to the test directory: a search without paging gets one
# entry at most (more end in "size limit exceeded"), a paged search pages through all
sizelimit size.soft=1 size.hard=1 size.pr=1000 size.prtotal=unlimited
database mdb
suffix "DC=corp,DC=example,DC=com"
rootdn "CN=Administrator,CN=Users,DC=corp,DC=example,DC=com"
rootpw Admin-Pass-1
directory $run/db
maxsize 67108864
index objectClass eq
CONF
slapadd -q -f "$run/slapd.conf" -l "$here/directory.ldif"
slapd -f "$run/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
  if ldapsearch -x -LLL -H "ldap://127.0.0.1:$port" -s base -b "" defaultNamingContext >/dev/null 2>&1; then
    echo "slapd answers on ldap://127.0.0.1:$port"; exit 0
  fi
  sleep 0.2
done
echo "slapd did not answer on port $port" >&2; exit 1
