#!/usr/bin/env bash
# Stand-in for the panel's database host: starts MariaDB (Debian's mariadb-server, installed when
# missing) on this machine and makes the user psa (password psa) that the example and the tests use.
set -e
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mariadb-admin ping --silent >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE USER IF NOT EXISTS 'psa'@'localhost' IDENTIFIED BY 'psa'; GRANT ALL ON *.* TO 'psa'@'localhost'"
# With a database name: makes it anew from psa.sql and the SQL files named after it.
if [ -n "$1" ]; then
  db=$1; shift
  mariadb -e "DROP DATABASE IF EXISTS \`$db\`; CREATE DATABASE \`$db\`"
  cat "$(dirname "$0")/psa.sql" "$@" | mariadb "$db"
fi
