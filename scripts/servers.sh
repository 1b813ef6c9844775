#!/usr/bin/env bash
# Installs (when missing) and starts the database servers the tests use, on 127.0.0.1 only:
# PostgreSQL 15 (role valsaro/valsaro), MariaDB (user valsaro/valsaro) and Firebird 3
# (SYSDBA, password in /etc/firebird/3.0/SYSDBA.password). Also the ODBC driver manager and
# Xvfb for the desktop; the SQLite ODBC driver stands in for an ODBC server in the Actian Zen tests. Safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
pkgs="postgresql mariadb-server firebird3.0-server firebird3.0-utils unixodbc libsqliteodbc xvfb xauth libice6 libsm6 libfontconfig1"
missing=$(dpkg-query -W -f='${Status} ${Package}\n' $pkgs 2>&1 | grep -v '^install ok installed' || true)
if [ -n "$missing" ]; then
  apt-get update -qq
  apt-get install -y -qq $pkgs >/dev/null
fi

# PostgreSQL
# A start right after an unclean stop can fail; it is retried while waiting.
for i in $(seq 30); do
  su postgres -c "psql -tAc 'select 1'" >/dev/null 2>&1 && break
  pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start >/dev/null 2>&1 || true
  sleep 1
done
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='valsaro'\"" | grep -q 1 ||
  su postgres -c "psql -c \"CREATE ROLE valsaro LOGIN CREATEDB PASSWORD 'valsaro'\"" >/dev/null

# MariaDB
if ! mariadb -e 'select 1' >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (nohup mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 60); do mariadb -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE USER IF NOT EXISTS 'valsaro'@'127.0.0.1' IDENTIFIED BY 'valsaro'; GRANT ALL ON *.* TO 'valsaro'@'127.0.0.1'; FLUSH PRIVILEGES;"

# Firebird 3
if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
  mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
  runuser -u firebird -- /usr/sbin/fbguard -daemon -forever
  for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi
install -d -o firebird -g firebird -m 0777 /var/tmp/valsaro-fb
echo "servers ready"
