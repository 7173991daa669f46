#!/bin/sh
# Builds everything, starts the site, runs the tests under Mono and stops the site.
set -e
cd "$(dirname "$0")"
dotnet build Datasheet.slnx -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
trap './site.sh stop' EXIT
./site.sh start > /dev/null
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/Datasheet.Tests.dll > .run/tests.log 2>&1 || status=$?
cat .run/tests.log
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' .run/tests.log |
    { read total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit $status
