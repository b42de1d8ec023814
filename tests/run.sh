#!/usr/bin/env bash
# Builds the portal, the plug-in and the stand-in program, starts the stand-in on 127.0.0.1:5090 (http) and
# 127.0.0.1:5091 (https, the trusted development certificate; the KVK Dataservice stand-in adds 5092) and runs the tests.
set -uo pipefail
cd "$(dirname "$0")/.."
export TZ=Europe/Amsterdam DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
export STUB_DATA="${STUB_DATA:-$(mktemp -d)}"
dotnet build stubs/OutsideServices -v q -nologo >/dev/null || exit 1
dotnet dev-certs https --trust >/dev/null 2>&1
export SSL_CERT_DIR="$HOME/.aspnet/dev-certs/trust:${SSL_CERT_DIR:-/usr/lib/ssl/certs}"
dotnet stubs/OutsideServices/bin/Debug/net10.0/OutsideServices.dll --urls "http://127.0.0.1:5090;https://127.0.0.1:5091" --data "$STUB_DATA" >"$STUB_DATA/stub.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null; [ -f "$STUB_DATA/sshd.pid" ] && kill "$(cat "$STUB_DATA/sshd.pid")" 2>/dev/null' EXIT
# SFTP for the backup tests: Debian's openssh-server on 127.0.0.1:2222 with a test account.
if [ -x /usr/sbin/sshd ] && [ "$(id -u)" = 0 ]; then
  id portalbackup >/dev/null 2>&1 || { useradd -m portalbackup && echo 'portalbackup:backup-test-pw' | chpasswd; }
  mkdir -p /run/sshd
  ssh-keygen -q -t ed25519 -N '' -f "$STUB_DATA/host_key"
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o HostKey="$STUB_DATA/host_key" -o PasswordAuthentication=yes -o PidFile="$STUB_DATA/sshd.pid"
  export SFTP_TEST_HOST=127.0.0.1 SFTP_TEST_PORT=2222 SFTP_TEST_USER=portalbackup SFTP_TEST_PASSWORD=backup-test-pw
fi
dotnet test tests/CustomerPortal.Tests -nologo "$@" 2>&1 | tee "$STUB_DATA/test.log"
status=${PIPESTATUS[0]}
# The plain closing line: "N passed, N failed".
summary=$(grep -E "(Passed|Failed)!? +- Failed: +[0-9]+, Passed: +[0-9]+" "$STUB_DATA/test.log" | tail -1)
if [ -n "$summary" ]; then
  failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary"); passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
  echo "$passed passed, $failed failed"
fi
exit "$status"
