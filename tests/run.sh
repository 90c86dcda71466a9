#!/usr/bin/env bash
# Builds CalendarShare and runs the real executable under Xvfb once for each case.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q || exit 1
dir="$(mktemp -d)/with space"
mkdir -p "$dir"
passed=0 failed=0
run() {
    timeout 60 xvfb-run -a mono src/bin/Debug/net48/CalendarShare.exe "$@" >"$dir/out" 2>"$dir/err"
    code=$?
}
check() {
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; cat "$dir/out" "$dir/err"; fi
}

printf 'BEGIN:VCALENDAR\r\nVERSION:2.0\r\nEND:VCALENDAR\r\n' >"$dir/Team Meeting.ics"
run "$dir/Team Meeting.ics" "Could not share"
check "shares the file" '[ $code = 0 ] && [ "$(cat "$dir/out")" = READY ] && grep -qxF "Shared Team Meeting: $dir/Team Meeting.ics" "$dir/err"'

run "$dir/Team Meeting.ics"
check "wrong argument count" '[ $code = 2 ]'

run "$dir/missing.ics" "Could not share"
check "a file that cannot be opened" '[ $code = 1 ] && ! grep -q READY "$dir/out" && grep -q FileNotFoundException "$dir/err"'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
