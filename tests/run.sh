#!/usr/bin/env bash
# Starts the stand-ins (stubs/start.sh), builds the solution and runs every test under Mono and Xvfb.
# The last line says "N passed, N failed"; the exit code is non-zero when a test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all BLOCOX_SEFAZ_DELAY="${BLOCOX_SEFAZ_DELAY:-2}"
bash stubs/start.sh || exit 1
dotnet build BlocoX.slnx -nologo -v q -clp:ErrorsOnly || exit 1
out=tests/BlocoX.Tests/bin/Debug/net48
xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/xunit.console.exe" "$out/BlocoX.Tests.dll" -noshadow -noappdomain "$@" | tee "$out/resultado.txt"
rc=${PIPESTATUS[0]}
linha=$(grep "Total:" "$out/resultado.txt" | tail -1)
num() { echo "$linha" | sed -n "s/.*$1: \([0-9]*\).*/\1/p"; }
total=$(num Total); falhas=$(( $(num Failed) + $(num Errors) ))
echo "$(( total - falhas - $(num Skipped) )) passed, $falhas failed"
[ -n "$linha" ] && exit "$rc" || exit 1
