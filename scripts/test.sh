#!/usr/bin/env bash
# The test command: installs and starts what the tests need (scripts/servers.sh), builds the
# whole solution and runs every test project. Ends with one "N passed, N failed" line.
set -uo pipefail
cd "$(dirname "$0")/.."
bash scripts/servers.sh || exit 1
dotnet build ValsaRo.sln -nologo -v q || exit 1
log=$(mktemp)
dotnet test ValsaRo.sln --no-build -nologo 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
awk '/^(Passed|Failed)!/ { for (i = 1; i <= NF; i++) { if ($i == "Passed:") p += $(i+1); if ($i == "Failed:") f += $(i+1) } }
     END { printf "%d passed, %d failed\n", p, f }' FS='[ ,]+' "$log"
rm -f "$log"
exit "$status"
