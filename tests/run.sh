#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, with a slapd of its own (stubs/LDAP) on 127.0.0.1:3890.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q
ldapdir=$(mktemp -d)
mkdir "$ldapdir/db"
sed "s|@DIR@|$ldapdir|g" stubs/LDAP/slapd.conf > "$ldapdir/slapd.conf"
/usr/sbin/slapadd -f "$ldapdir/slapd.conf" -l stubs/LDAP/directory.ldif -q
/usr/sbin/slapd -f "$ldapdir/slapd.conf" -h ldap://127.0.0.1:3890/ -d 0 2>/dev/null &
slapd_pid=$!
trap 'kill $slapd_pid; rm -rf "$ldapdir"' EXIT
for _ in $(seq 50); do ldapwhoami -x -H ldap://127.0.0.1:3890/ >/dev/null 2>&1 && break; sleep 0.2; done
export MONO_IOMAP=all
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Debug/net48/Tests.dll -parallel none
