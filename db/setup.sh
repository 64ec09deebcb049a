#!/usr/bin/env bash
# Installs MariaDB when missing, starts it, and creates the databases, the user and the tables.
# Running it again does no harm.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
conf=/etc/mysql/mariadb.conf.d/99-backend.cnf
if [ ! -f "$conf" ]; then
    printf '[mysqld]\nlower_case_table_names=1\n' > "$conf"
    service mariadb stop >/dev/null 2>&1 || true
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
for db in backend backend_test; do
    mysql -e "CREATE DATABASE IF NOT EXISTS $db CHARACTER SET utf8mb4;
      CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
      CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
      GRANT ALL ON $db.* TO 'backend'@'localhost';
      GRANT ALL ON $db.* TO 'backend'@'127.0.0.1';"
    mysql "$db" < schema.sql
done
