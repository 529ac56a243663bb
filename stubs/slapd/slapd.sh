#!/bin/sh
# Stands in for the Active Directory domain controller that holds the DrasaVio application
# partition: Debian's slapd with the DrasaVio schema, on 127.0.0.1:$SLAPD_PORT (default 38389).
#   slapd.sh start <folder>   fresh database in <folder>: domain DC=example,DC=com, the partition
#                             DC=DrasaVio,DC=example,DC=com with the six containers PartitionInstaller
#                             creates, CN=Users with the group the BootstrapGroup setting names
#   slapd.sh stop <folder>
# Bind as CN=admin,DC=example,DC=com with $SLAPD_PASSWORD (default "secret").
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$2
port=${SLAPD_PORT:-38389}
password=${SLAPD_PASSWORD:-secret}
partition="DC=DrasaVio,DC=example,DC=com"

case "$1" in
start)
    rm -rf "$dir/data"
    mkdir -p "$dir/data"
    cat > "$dir/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include $here/drasavio.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "DC=example,DC=com"
rootdn "CN=admin,DC=example,DC=com"
rootpw $password
directory $dir/data
EOF
    {
        printf 'dn: DC=example,DC=com\nobjectClass: domain\ndc: example\n\n'
        printf 'dn: %s\nobjectClass: domain\ndc: DrasaVio\n\n' "$partition"
        for c in DrasaVioKeys DrasaVioSettings DrasaVioSecureSettings DrasaVioHashes DrasaVioComputers DrasaVioUserPins; do
            printf 'dn: CN=%s,%s\nobjectClass: container\ncn: %s\n\n' $c "$partition" $c
        done
        printf 'dn: CN=Users,DC=example,DC=com\nobjectClass: container\ncn: Users\n\n'
        printf 'dn: CN=DrasaVio New Users,CN=Users,DC=example,DC=com\nobjectClass: group\ncn: DrasaVio New Users\n'
        printf 'sAMAccountName: DrasaVio New Users\nobjectSid: S-1-5-21-1004336348-1177238915-682003330-1105\n\n'
        printf 'dn: CN=BootstrapGroup,CN=DrasaVioSettings,%s\nobjectClass: melvatorDrasaVioSetting\n' "$partition"
        printf 'cn: BootstrapGroup\nmelvatorDrasaVioSettingValue: S-1-5-21-1004336348-1177238915-682003330-1105\n\n'
    } > "$dir/base.ldif"
    slapadd -q -f "$dir/slapd.conf" -l "$dir/base.ldif"
    slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
    for i in $(seq 50); do
        ldapsearch -x -H "ldap://127.0.0.1:$port/" -b "$partition" -s base >/dev/null 2>&1 && exit 0
        sleep 0.2
    done
    echo "slapd did not answer on port $port" >&2
    exit 1
    ;;
stop)
    pid=$(cat "$dir/slapd.pid")
    kill "$pid"
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
    ;;
*)
    echo "usage: $0 start|stop <folder>" >&2
    exit 2
    ;;
esac
