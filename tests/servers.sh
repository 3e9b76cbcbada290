#!/usr/bin/env bash
# Starts the servers the tests use, on 127.0.0.1 only; running it again leaves running servers alone.
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=/tmp/mysqldata
certs=/tmp/mysqlcerts

# certificates, once: a CA, the server's for 127.0.0.1 / localhost, a client's (and its .pfx), another CA
if [ ! -f $certs/client.pfx ]; then
  mkdir -p $certs && cd $certs
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=TestCA -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=OtherCA -keyout other-ca.key -out other-ca.pem 2>/dev/null
  for name in server client; do
    openssl req -newkey rsa:2048 -nodes -subj /CN=$name -keyout $name.key -out $name.csr 2>/dev/null
    openssl x509 -req -in $name.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -out $name.pem \
      -extfile <(echo "subjectAltName=IP:127.0.0.1,DNS:localhost") 2>/dev/null
  done
  openssl pkcs12 -export -in client.pem -inkey client.key -out client.pfx -passout pass:pfxpass
  cd - >/dev/null
fi

if ! mariadb-admin --socket=/tmp/mysql.sock ping >/dev/null 2>&1; then
  [ -d $data/mysql ] || mariadb-install-db --user=root --datadir=$data --auth-root-authentication-method=normal >/dev/null
  (mariadbd --user=root --datadir=$data --bind-address=127.0.0.1 --port=3306 --socket=/tmp/mysql.sock \
    --pid-file=$data/mariadb.pid --log-error=$data/error.log \
    --ssl-ca=$certs/ca.pem --ssl-cert=$certs/server.pem --ssl-key=$certs/server.key >/dev/null 2>&1 &)
  for i in $(seq 60); do mariadb-admin --socket=/tmp/mysql.sock ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --socket=/tmp/mysql.sock -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'test'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('test');
CREATE USER IF NOT EXISTS 'test'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('test');
GRANT ALL PRIVILEGES ON *.* TO 'test'@'%' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'test'@'localhost' WITH GRANT OPTION;
CREATE USER IF NOT EXISTS 'x509'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD('x509') REQUIRE X509;
CREATE USER IF NOT EXISTS 'x509'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('x509') REQUIRE X509;
CREATE DATABASE IF NOT EXISTS test;
SQL
(exec 3<>/dev/tcp/127.0.0.1/11211) 2>/dev/null || memcached -u root -l 127.0.0.1 -p 11211 -d
# the X protocol stand-in, on 33060
if ! (exec 3<>/dev/tcp/127.0.0.1/33060) 2>/dev/null; then
  dotnet build "$here/../stubs/XServer" -c Release -o /tmp/xserver -v q >/dev/null
  (dotnet /tmp/xserver/XServer.dll 33060 "server=127.0.0.1;port=3306" $certs/server.pem $certs/server.key >/tmp/xserver.log 2>&1 &)
  for i in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/33060) 2>/dev/null && break; sleep 0.5; done
fi
# a named pipe on Linux is the Unix socket /tmp/CoreFxPipe_<name>
ln -sf /tmp/mysql.sock /tmp/CoreFxPipe_mysqlpipe
