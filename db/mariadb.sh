#!/usr/bin/env bash
# Starts the main database (MariaDB on 127.0.0.1:3306, data under $TIGER_DB_DIR) when it is not
# running, installing mariadb-server first when it is missing; creates database `tiger` with user
# tiger/tiger and loads db/schema.sql into it when it is new. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${TIGER_DB_DIR:-/tmp/tiger-mariadb}
sock=$dir/mysqld.sock
sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
if ! command -v mariadbd >/dev/null; then
	$sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
	if [ ! -d "$dir/data/mysql" ]; then
		mkdir -p "$dir/data"
		$sudo mariadb-install-db --user=root --datadir="$dir/data" >/dev/null
	fi
	$sudo sh -c "nohup mariadbd --user=root --datadir='$dir/data' --bind-address=127.0.0.1 --port=3306 --socket='$sock' --pid-file='$dir/mysqld.pid' >'$dir/mysqld.log' 2>&1 &"
	for _ in $(seq 60); do mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
if ! $sudo mariadb --socket="$sock" -uroot -e 'use tiger' 2>/dev/null; then
	$sudo mariadb --socket="$sock" -uroot <<SQL
CREATE DATABASE tiger CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'tiger'@'127.0.0.1' IDENTIFIED BY 'tiger';
CREATE USER IF NOT EXISTS 'tiger'@'localhost' IDENTIFIED BY 'tiger';
GRANT ALL ON tiger.* TO 'tiger'@'127.0.0.1';
GRANT ALL ON tiger.* TO 'tiger'@'localhost';
SQL
	$sudo mariadb --socket="$sock" -uroot tiger < "$here/schema.sql"
fi
echo "MariaDB ready on 127.0.0.1:3306 (database tiger)"
