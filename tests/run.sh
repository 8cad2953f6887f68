#!/bin/bash
# Builds the game and its tests, then runs the tests under Mono (inside Xvfb when there is no display).
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Armada2526.Tests/Armada2526.Tests.csproj -nologo -v:q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
wrap=""
[ -n "$DISPLAY" ] || wrap="xvfb-run -a"
set +e
# Mono now and then crashes in libgdiplus or hangs while unloading the test domain; a run that ends
# without the runner's summary is repeated once.
for attempt in 1 2; do
	$wrap timeout 300 mono "$runner" tests/Armada2526.Tests/bin/Debug/net48/Armada2526.Tests.dll -noshadow | tee /tmp/xunit.out
	rc=${PIPESTATUS[0]}
	grep -q 'Total: [0-9]' /tmp/xunit.out && break
	echo "The test runner ended without its summary (rc=$rc)"
done
set -e
line=$(grep -E 'Total: [0-9]+' /tmp/xunit.out | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit $rc
