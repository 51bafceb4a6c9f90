#!/usr/bin/env bash
# Builds every project of the solution into bin/ and runs the xunit tests under Mono (and Xvfb).
set -eo pipefail
cd "$(dirname "$0")"
dotnet build MelreLin.sln -nologo -v q -clp:ErrorsOnly
# The runner runs from the tests' folder with no test domain: under Mono, unloading a domain while a timer
# thread is live can deadlock. The entry program's folder is then the tests' folder, and its config theirs.
bin=tests/MelreLin.Tests/bin
cp -n ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* "$bin"/
cp "$bin"/MelreLin.Tests.dll.config "$bin"/xunit.console.exe.config
export MONO_IOMAP=all
status=0
xvfb-run -a mono "$bin"/xunit.console.exe "$bin"/MelreLin.Tests.dll -noshadow -noappdomain "$@" | tee /tmp/melrelin-tests.log || status=$?
# The runner's summary, as a plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/melrelin-tests.log |
	awk '{ t += $1; e += $2; f += $3; s += $4 } END { printf "%d passed, %d failed, %d skipped\n", t - e - f - s, e + f, s }'
exit $status
