#!/bin/sh
# Starts MariaDB on 127.0.0.1 (port $MYSQL_PORT, default 3306) without systemd and creates the
# test database "simpletest" with user "simple" (password "simple") allowed over TCP.
# Idempotent: a running server, the user and the database are left as they are. Run as root.
set -e
MYSQL_PORT=${MYSQL_PORT:-3306}

mkdir -p /run/mysqld /var/log/mysql
chown mysql:mysql /run/mysqld /var/log/mysql
# Debian's package normally initialises the data directory; initialise it where it did not.
if [ ! -d /var/lib/mysql/mysql ]; then
    mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
fi

if ! mariadb-admin --protocol=socket ping >/dev/null 2>&1; then
    setsid mysqld_safe --user=mysql --bind-address=127.0.0.1 --port="$MYSQL_PORT" \
        </dev/null >/var/log/mysql/mysqld_safe.out 2>&1 &
fi

i=0
until mariadb-admin --protocol=socket ping >/dev/null 2>&1; do
    i=$((i + 1))
    [ "$i" -le 60 ] || { echo "MariaDB did not start" >&2; exit 1; }
    sleep 1
done

# root signs in through the socket (unix_socket auth, Debian's default).
mariadb --protocol=socket <<'SQL'
CREATE DATABASE IF NOT EXISTS simpletest;
CREATE USER IF NOT EXISTS 'simple'@'127.0.0.1' IDENTIFIED BY 'simple';
CREATE USER IF NOT EXISTS 'simple'@'localhost' IDENTIFIED BY 'simple';
GRANT ALL PRIVILEGES ON simpletest.* TO 'simple'@'127.0.0.1';
GRANT ALL PRIVILEGES ON simpletest.* TO 'simple'@'localhost';
SQL

mariadb -h 127.0.0.1 -P "$MYSQL_PORT" -u simple -psimple simpletest -e "SELECT 1" >/dev/null
echo "MariaDB ready on 127.0.0.1:$MYSQL_PORT (database simpletest, user simple)"
