#!/usr/bin/env bash
# Starts the servers the tests use, on 127.0.0.1 only; running it again leaves running servers alone.
set -e
data=/tmp/mysqldata
if ! mariadb-admin --socket=/tmp/mysql.sock ping >/dev/null 2>&1; then
  [ -d $data/mysql ] || mariadb-install-db --user=root --datadir=$data --auth-root-authentication-method=normal >/dev/null
  (mariadbd --user=root --datadir=$data --bind-address=127.0.0.1 --port=3306 --socket=/tmp/mysql.sock \
    --pid-file=$data/mariadb.pid --log-error=$data/error.log >/dev/null 2>&1 &)
  for i in $(seq 60); do mariadb-admin --socket=/tmp/mysql.sock ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --socket=/tmp/mysql.sock -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'test'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('test');
CREATE USER IF NOT EXISTS 'test'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('test');
GRANT ALL PRIVILEGES ON *.* TO 'test'@'%' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'test'@'localhost' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS test;
SQL
# a named pipe on Linux is the Unix socket /tmp/CoreFxPipe_<name>
ln -sf /tmp/mysql.sock /tmp/CoreFxPipe_mysqlpipe
