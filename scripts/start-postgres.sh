#!/usr/bin/env bash
# Starts Debian's PostgreSQL cluster on 127.0.0.1 only (installing the package when it is absent), gives the
# postgres role a password for loopback logins, and prints the connection string for ZENDETO_TEST_PG.
# Run as root; a cluster that is already running is used as it is.
set -euo pipefail
password=postgres
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq >&2 && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >&2
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main >&2
echo "listen_addresses = '127.0.0.1'" >"/etc/postgresql/$version/main/conf.d/zendeto.conf"
case $(pg_lsclusters --no-header "$version" main | awk '{print $4}') in
  online) ;;
  *) pg_ctlcluster "$version" main start >&2 ;;
esac
port=$(pg_conftool -s "$version" main show port)
runuser -u postgres -- psql -q -p "$port" -c "alter role postgres password '$password'" >&2
echo "Host=127.0.0.1;Port=$port;Username=postgres;Password=$password"
