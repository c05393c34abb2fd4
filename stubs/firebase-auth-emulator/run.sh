#!/usr/bin/env bash
# Stand-in for Firebase Authentication, which these machines cannot reach: installs the Firebase
# Auth emulator (firebase-tools, pinned in package.json), starts it on 127.0.0.1:9099 (firebase.json),
# runs the command it is given with FIREBASE_AUTH_EMULATOR_HOST set, and stops the emulator after.
# Usage: stubs/firebase-auth-emulator/run.sh COMMAND [ARGS...]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

[ -x "$here/node_modules/.bin/firebase" ] || (cd "$here" && npm ci --no-audit --no-fund --loglevel=error)

(cd "$here" && exec setsid node_modules/.bin/firebase emulators:start --only auth --project demo-wildcat) > "$here/emulator.log" 2>&1 &
emulator=$!
trap 'kill -TERM -- -$emulator 2>/dev/null || true; wait $emulator 2>/dev/null || true' EXIT

for _ in $(seq 1 120); do
    (echo > /dev/tcp/127.0.0.1/9099) 2>/dev/null && break
    kill -0 $emulator 2>/dev/null || { cat "$here/emulator.log"; exit 1; }
    sleep 1
done

export FIREBASE_AUTH_EMULATOR_HOST=127.0.0.1:9099
"$@"
