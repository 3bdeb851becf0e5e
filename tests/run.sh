#!/usr/bin/env bash
# Builds, then runs each test class in a test host of its own: the parts keep process-wide state
# (the remoting configuration, the registry root, the client's singletons). Each host runs in a
# private network namespace (loopback only) with a private /dev/shm for the named IPC objects and an empty
# ~/.mono (Mono's file dialogs otherwise open in the folder an earlier run left there), under Xvfb
# (its display searched from a random number: two runs at once on one machine then rarely meet).
# Needs root (unshare). Ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build LANBak.slnx || exit 1
classes=$(dotnet test --no-build --list-tests LANBak.slnx 2>/dev/null | grep -o 'LANBak\.Tests\.[A-Za-z0-9_]*\.' | sort -u)
[ -n "$classes" ] || { echo "no tests found"; exit 1; }
passed=0; failed=0; rc=0
for c in $classes; do
	# A class whose host could not reach its X display, or did not end within 10 minutes (both seen now and
	# then on these machines), runs again, up to three times in all; Xvfb's own messages show. The host's own
	# pid namespace ends all it started; bash stays its first process ("; exit"), as xvfb-run there never
	# hears that Xvfb is ready.
	for try in 1 2 3; do
		# Past 65 minutes no class starts or runs again, so the run ends with its count within CI's 90.
		[ $SECONDS -lt 3900 ] || { echo "${c%.}: not run, the run is past 65 minutes"; out=""; code=1; break; }
		out=$(timeout -k 10 600 bash ../shared/netns-run.sh unshare -m -p -f --kill-child --mount-proc --propagation private bash -c \
			'mount -t tmpfs none /dev/shm && mkdir -p ~/.mono && mount -t tmpfs none ~/.mono && xvfb-run -n $((RANDOM % 900 + 100)) -a -e /dev/stderr "$@"; exit $?' run dotnet test --no-build LANBak.slnx --filter "FullyQualifiedName~$c" 2>&1)
		code=$?
		[ $code = 0 ] && break
		{ [ $code = 124 ] || [ $code = 137 ]; } && { echo "${c%.}: did not end within 10 minutes (try $try)"; printf '%s\n' "$out" | tail -20; continue; }
		printf '%s\n' "$out" | grep -q 'Could not open display' || break
		echo "${c%.}: could not reach its X display (try $try)"; printf '%s\n' "$out" | grep -E '^\(EE\)|Fatal|_XSERVTrans|Xvfb' | head -5
	done
	[ $code = 0 ] || rc=1
	line=$(printf '%s\n' "$out" | grep -E 'Passed!|Failed!' | tail -1)
	p=$(printf '%s' "$line" | sed -n 's/.*Passed: *\([0-9]*\).*/\1/p'); f=$(printf '%s' "$line" | sed -n 's/.*Failed: *\([0-9]*\),.*/\1/p')
	[ -n "$p" ] || { p=0; f=1; rc=1; }
	passed=$((passed + p)); failed=$((failed + f))
	echo "${c%.}: $p passed, $f failed"
	[ "$f" = 0 ] && [ -n "$line" ] || printf '%s\n' "$out" | grep -A4 -E '\[FAIL\]|Error Message' | grep -v 'wrapper managed' | head -60
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ] || rc=1
exit $rc
