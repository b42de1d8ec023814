#!/usr/bin/env bash
# Builds the portal, the plug-in and the stand-in program, starts the stand-in on 127.0.0.1:5090 and runs the tests.
set -uo pipefail
cd "$(dirname "$0")/.."
export TZ=Europe/Amsterdam DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
export STUB_DATA="${STUB_DATA:-$(mktemp -d)}"
dotnet build stubs/OutsideServices -v q -nologo >/dev/null || exit 1
dotnet stubs/OutsideServices/bin/Debug/net10.0/OutsideServices.dll --urls http://127.0.0.1:5090 --data "$STUB_DATA" >"$STUB_DATA/stub.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
dotnet test tests/CustomerPortal.Tests -nologo 2>&1 | tee "$STUB_DATA/test.log"
status=${PIPESTATUS[0]}
# The plain closing line: "N passed, N failed".
summary=$(grep -E "(Passed|Failed)!? +- Failed: +[0-9]+, Passed: +[0-9]+" "$STUB_DATA/test.log" | tail -1)
if [ -n "$summary" ]; then
  failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary"); passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
  echo "$passed passed, $failed failed"
fi
exit "$status"
