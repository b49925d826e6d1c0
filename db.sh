#!/usr/bin/env bash
# Installs and starts MariaDB and PostgreSQL where they are not running, and creates on each the
# database "auth" and the user "auth" (password "auth"), which may also create the tests' databases.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mariadbd >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -q && apt-get install -yq mariadb-server postgresql
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
pg_lsclusters -h | grep -q online || service postgresql start
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS auth;
CREATE USER IF NOT EXISTS 'auth'@'localhost' IDENTIFIED BY 'auth';
CREATE USER IF NOT EXISTS 'auth'@'127.0.0.1' IDENTIFIED BY 'auth';
GRANT ALL PRIVILEGES ON `auth%`.* TO 'auth'@'localhost';
GRANT ALL PRIVILEGES ON `auth%`.* TO 'auth'@'127.0.0.1';
SQL
psql() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(psql "SELECT 1 FROM pg_roles WHERE rolname = 'auth'")" = 1 ] || psql "CREATE ROLE auth LOGIN PASSWORD 'auth' CREATEDB"
[ "$(psql "SELECT 1 FROM pg_database WHERE datname = 'auth'")" = 1 ] || psql "CREATE DATABASE auth OWNER auth"
