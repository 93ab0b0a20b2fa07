#!/usr/bin/env bash
# Sets up the stand-in for the Access database behind DSN N_DensoDB (run as root; safe to run again):
# installs unixODBC and Debian's SQLite ODBC driver, builds the stand-in driver, registers it and
# the system data source N_DensoDB, and creates stubs/N_DensoDB.db from src/N_DensoDB.sql.
set -e
cd "$(dirname "$0")"
here=$(pwd)
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y gcc unixodbc unixodbc-dev libsqliteodbc sqlite3
odbcdir=/usr/lib/$(gcc -print-multiarch)/odbc
gcc -shared -fPIC -O2 -o libjetstandin.so jetstandin.c \
    -Wl,--no-as-needed "$odbcdir/libsqlite3odbc.so" -Wl,-rpath,"$odbcdir"
printf '[JetStandIn]\nDescription=Stand-in for the Access driver (SQLite)\nDriver=%s/libjetstandin.so\n' "$here" \
    | odbcinst -i -d -r
printf '[N_DensoDB]\nDriver=JetStandIn\nDatabase=%s/N_DensoDB.db\n' "$here" | odbcinst -i -s -l -r
[ -f N_DensoDB.db ] || sqlite3 N_DensoDB.db < ../src/N_DensoDB.sql
