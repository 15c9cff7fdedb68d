#!/usr/bin/env bash
# Servers for the Database tests, on 127.0.0.1 only: PostgreSQL and MariaDB with a passwordless
# "zenmetix" login and a "zenmetix_test" database, and sshd with a key for the SSH tunnel test
# (user "zenmetix", key in /var/lib/zenmetix-ci/id_ed25519). Idempotent: installs only what is
# missing and starts only what is not running.
set -euo pipefail

need=()
command -v pg_ctlcluster >/dev/null 2>&1 || need+=(postgresql)
command -v mariadbd >/dev/null 2>&1 || need+=(mariadb-server)
command -v sshd >/dev/null 2>&1 || [ -x /usr/sbin/sshd ] || need+=(openssh-server)
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${need[@]}" >/dev/null
fi

# PostgreSQL: trust for the zenmetix role on loopback (stored passwords need Windows DPAPI).
ver=$(ls /etc/postgresql | sort -V | tail -1)
hba=/etc/postgresql/$ver/main/pg_hba.conf
grep -q "^host all zenmetix 127.0.0.1/32 trust" "$hba" || sed -i '1i host all zenmetix 127.0.0.1/32 trust' "$hba"
if pg_ctlcluster "$ver" main status >/dev/null 2>&1; then pg_ctlcluster "$ver" main reload; else pg_ctlcluster "$ver" main start; fi
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='zenmetix'\"" | grep -q 1 \
    || su postgres -c "psql -qc 'CREATE ROLE zenmetix LOGIN CREATEDB'"
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='zenmetix_test'\"" | grep -q 1 \
    || su postgres -c "psql -qc 'CREATE DATABASE zenmetix_test OWNER zenmetix'"

# MariaDB (Debian binds it to 127.0.0.1).
if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mariadbd-safe >/dev/null 2>&1 &)
    for _ in $(seq 1 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS zenmetix_test;
CREATE USER IF NOT EXISTS 'zenmetix'@'127.0.0.1' IDENTIFIED BY '';
CREATE USER IF NOT EXISTS 'zenmetix'@'localhost' IDENTIFIED BY '';
GRANT ALL ON zenmetix_test.* TO 'zenmetix'@'127.0.0.1';
GRANT ALL ON zenmetix_test.* TO 'zenmetix'@'localhost';
GRANT PROCESS ON *.* TO 'zenmetix'@'127.0.0.1';
GRANT PROCESS ON *.* TO 'zenmetix'@'localhost';"

# sshd for the tunnel test: a user with a key, no password.
id zenmetix >/dev/null 2>&1 || useradd -m -s /bin/bash zenmetix
mkdir -p /var/lib/zenmetix-ci
[ -f /var/lib/zenmetix-ci/id_ed25519 ] || ssh-keygen -q -t ed25519 -N "" -f /var/lib/zenmetix-ci/id_ed25519
install -d -m 700 -o zenmetix -g zenmetix /home/zenmetix/.ssh
grep -qf /var/lib/zenmetix-ci/id_ed25519.pub /home/zenmetix/.ssh/authorized_keys 2>/dev/null \
    || cat /var/lib/zenmetix-ci/id_ed25519.pub >> /home/zenmetix/.ssh/authorized_keys
chown zenmetix:zenmetix /home/zenmetix/.ssh/authorized_keys && chmod 600 /home/zenmetix/.ssh/authorized_keys
chmod 600 /var/lib/zenmetix-ci/id_ed25519
ssh-keygen -A >/dev/null
mkdir -p /run/sshd
if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then /usr/sbin/sshd -o ListenAddress=127.0.0.1; fi
