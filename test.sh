#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: installs what the machine lacks (Mono, PostgreSQL
# with PostGIS), starts the cluster, creates the test role and database, and runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null 2>&1 || missing+=(mono-devel)
command -v pg_ctlcluster >/dev/null 2>&1 || missing+=(postgresql)
ls /usr/share/postgresql/*/extension/postgis.control >/dev/null 2>&1 || missing+=(postgis postgresql-postgis)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# The tests find PostGIS through these settings, which point at this machine.
export GISQ_PGHOST="${GISQ_PGHOST:-localhost}" GISQ_PGPORT="${GISQ_PGPORT:-5432}"
export GISQ_PGDATABASE="${GISQ_PGDATABASE:-gisquirrel}" GISQ_PGUSER="${GISQ_PGUSER:-gisquirrel}" GISQ_PGPASSWORD="${GISQ_PGPASSWORD:-gisquirrel}"
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_ctlcluster "$version" main start 2>/dev/null || true
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA -p $GISQ_PGPORT $*"; }
[ "$(as_postgres "-c \"SELECT 1 FROM pg_roles WHERE rolname = '$GISQ_PGUSER'\"")" = 1 ] ||
  as_postgres "-c \"CREATE ROLE $GISQ_PGUSER LOGIN PASSWORD '$GISQ_PGPASSWORD'\""
[ "$(as_postgres "-c \"SELECT 1 FROM pg_database WHERE datname = '$GISQ_PGDATABASE'\"")" = 1 ] ||
  as_postgres "-c \"CREATE DATABASE $GISQ_PGDATABASE OWNER $GISQ_PGUSER\""
as_postgres "-d $GISQ_PGDATABASE -c \"CREATE EXTENSION IF NOT EXISTS postgis\""

# AppSettings builds its path with backslashes.
export MONO_IOMAP=all
dotnet test GISquirrel.slnx "$@"
