#!/bin/sh
# Installs and starts the test servers on this machine (needs root): OpenSSH on 127.0.0.1:2222 with
# the account lbtest (password and key), MariaDB and PostgreSQL on loopback, each with a small
# database "shop", and a small folder to pack. Safe to run again.
set -e
export DEBIAN_FRONTEND=noninteractive
need=""
for p in openssh-server mariadb-server postgresql; do dpkg -s $p >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq && apt-get install -y -qq $need >/dev/null; fi

U=lbtest; PW=lbtest-Pass-1; H=/home/$U
id $U >/dev/null 2>&1 || useradd -m -s /bin/sh $U
echo "$U:$PW" | chpasswd
mkdir -p $H/.ssh $H/site/css $H/private $H/big
rm -f $H/.lifeboat/allow
[ "$(stat -c %s $H/big/blob.bin 2>/dev/null)" = 64000000 ] || head -c 64000000 /dev/urandom > $H/big/blob.bin
[ -f $H/.ssh/test_key ] || ssh-keygen -q -t ed25519 -N "" -C lbtest-key -f $H/.ssh/test_key
cp $H/.ssh/test_key.pub $H/.ssh/authorized_keys
echo "<h1>shop</h1>" > $H/site/index.html; echo "body{color:#333}" > $H/site/css/main.css
echo "cache" > $H/site/cache.tmp; echo "secret" > $H/private/notes.txt
chown -R $U:$U $H; chmod 700 $H/.ssh; chmod 600 $H/.ssh/authorized_keys

mkdir -p /run/sshd; ssh-keygen -A >/dev/null
pgrep -f "sshd -p 2222" >/dev/null || /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 \
    -o PasswordAuthentication=yes -o KbdInteractiveAuthentication=yes -o UsePAM=yes -o MaxStartups=50

service mariadb start >/dev/null 2>&1 || service mariadb status
mariadb -e "CREATE USER IF NOT EXISTS '$U'@'localhost' IDENTIFIED BY '$PW'; GRANT ALL ON *.* TO '$U'@'localhost';
CREATE DATABASE IF NOT EXISTS shop; USE shop;
CREATE TABLE IF NOT EXISTS customers (id INT PRIMARY KEY, name VARCHAR(50));
CREATE TABLE IF NOT EXISTS orders (id INT PRIMARY KEY, customer INT, total DECIMAL(8,2));
INSERT IGNORE INTO customers VALUES (1,'Ann'),(2,'Bo');
INSERT IGNORE INTO orders VALUES (1,1,9.50),(2,2,12.00);"

service postgresql start >/dev/null
for i in 1 2 3 4 5 6 7 8 9 10; do su postgres -c "psql -qAt -c 'SELECT 1'" >/dev/null 2>&1 && break; sleep 1; done
su postgres -c "psql -q" <<SQL
DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$U') THEN CREATE ROLE $U LOGIN CREATEDB PASSWORD '$PW'; END IF; END \$\$;
SQL
su postgres -c "psql -qAt -c \"SELECT 1 FROM pg_database WHERE datname='shop'\"" | grep -q 1 || su postgres -c "createdb -O $U shop"
PGOPTIONS='-c client_min_messages=warning' PGPASSWORD=$PW psql -q -h localhost -U $U -d shop <<SQL
CREATE TABLE IF NOT EXISTS customers (id INT PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS orders (id INT PRIMARY KEY, customer INT REFERENCES customers, total NUMERIC(8,2));
INSERT INTO customers VALUES (1,'Ann'),(2,'Bo') ON CONFLICT DO NOTHING;
INSERT INTO orders VALUES (1,1,9.50),(2,2,12.00) ON CONFLICT DO NOTHING;
SQL
echo "test servers ready"
