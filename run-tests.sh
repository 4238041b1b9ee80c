#!/usr/bin/env bash
# Builds the launcher (which builds TordaTec), runs every built-in self-test under Xvfb with Mono,
# then the TordaTec tests. Prints each result and ends with "N passed, N failed".
set -u
cd "$(dirname "$0")"
dotnet build BrareVio-Forest-Launcher/BrareVio-Forest-Launcher.csproj -c Release -nologo -v q -clp:ErrorsOnly || exit 1
exe=BrareVio-Forest-Launcher/bin/Release/net48/BrareVio-Forest-Launcher.exe
out=$(mktemp)
passed=0 failed=0
result() {
    if [ "$2" -eq 0 ]; then passed=$((passed + 1)); echo "PASS $1"
    else failed=$((failed + 1)); echo "FAIL $1 (exit $2)"; tail -n 40 "$out"; fi
}
for flag in --self-test --ui-test --requirements-test --requirements-ui-test --full-pack-test --upgrade-ui-test \
        --npc-settings-test --self-update-test; do
    MONO_IOMAP=all timeout 600 xvfb-run -a mono "$exe" "$flag" >"$out" 2>&1
    result "$flag" $?
done
dotnet test TordaTec/tests -nologo -v q >"$out" 2>&1
result "TordaTec tests" $?
grep -E "Passed!|Failed!" "$out"
rm -f "$out"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
