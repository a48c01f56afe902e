#!/usr/bin/env bash
# Builds the game and runs every test class in a test process of its own: the game's statics live as long
# as a process, as in a player, so one class's leftovers never reach another's. A class that fails is run
# once more in a fresh process (the loop waits on real sockets and threads); a second failure fails the run.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -v q -nologo || exit 1
passed=0; failed=0
run_class() {
  out=$(dotnet test tests/Tests.csproj --no-build --blame-hang-timeout 5m --filter "FullyQualifiedName~$1." 2>&1)
  p=$(echo "$out" | grep -oE 'Passed: +[0-9]+' | grep -oE '[0-9]+' | tail -1)
  f=$(echo "$out" | grep -oE 'Failed: +[0-9]+' | grep -oE '[0-9]+' | tail -1)
}
for class in $(grep -hoE '^public (sealed )?class [A-I]_[A-Za-z0-9_]+' tests/*.cs | awk '{print $NF}' | sort -u); do
  run_class "$class"
  if [ "${f:-1}" != "0" ]; then
    echo "$out" | grep -E '\[FAIL\]|Error Message|Assert|^ +at .*tests/|Expected|Actual' | sed "s/^/[$class] /"
    echo "[$class] failed; running it once more"
    run_class "$class"
  fi
  echo "$out" | grep -E '\[FAIL\]|Error Message|^ +at .*tests/|Passed!|Failed!' | sed "s/^/[$class] /"
  if [ -z "$p" ] && [ -z "$f" ]; then echo "[$class] no result"; echo "$out" | tail -20; f=1; fi
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
done
echo "tests: $passed passed, $failed failed"
[ "$failed" -eq 0 ]
