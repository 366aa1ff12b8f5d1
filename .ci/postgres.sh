#!/bin/sh
# Starts PostgreSQL on 127.0.0.1 (port $PGPORT, default 5432) without systemd and creates the test
# database "simpletest" owned by user "simple" (password "simple", password auth over TCP).
# Idempotent: a running cluster, the user and the database are left as they are. Run as root.
set -e
PGPORT=${PGPORT:-5432}
PGVER=$(ls /usr/lib/postgresql | sort -n | tail -n 1)

# Debian's package normally creates the cluster; create it where it did not.
if ! pg_lsclusters -h | grep -q "^$PGVER  *main "; then
    pg_createcluster -p "$PGPORT" "$PGVER" main >/dev/null
fi

# Debian's default pg_hba.conf already asks for a password (scram) on 127.0.0.1.
mkdir -p /run/postgresql
chown postgres:postgres /run/postgresql
if ! pg_ctlcluster "$PGVER" main status >/dev/null 2>&1; then
    pg_ctlcluster "$PGVER" main start </dev/null >/dev/null 2>&1
fi

i=0
until pg_isready -q -h 127.0.0.1 -p "$PGPORT"; do
    i=$((i + 1))
    [ "$i" -le 60 ] || { echo "PostgreSQL did not start" >&2; exit 1; }
    sleep 1
done

psql_admin() { su postgres -c "psql -p $PGPORT -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname='simple'")" = 1 ] \
    || psql_admin "CREATE ROLE simple LOGIN PASSWORD 'simple'" >/dev/null
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname='simpletest'")" = 1 ] \
    || psql_admin "CREATE DATABASE simpletest OWNER simple" >/dev/null

PGPASSWORD=simple psql -h 127.0.0.1 -p "$PGPORT" -U simple -d simpletest -tAc "SELECT 1" >/dev/null
echo "PostgreSQL $PGVER ready on 127.0.0.1:$PGPORT (database simpletest, user simple)"
