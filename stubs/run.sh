#!/usr/bin/env bash
# Starts CybeNo under Mono on an Xvfb display with the stand-ins it needs (see README.md):
# the Firebase stand-in on 127.0.0.1:9400, two MT5 terminals with the EA (stubs/mt5/start.sh),
# and user32 as stubs/user32/libuser32.so. Everything stops when the program ends.
#   CYBENO_DISPLAY  the Xvfb display (default :99); look at it with: import -display :99 -window root shot.png
#   CYBENO_PORT     the Firebase stand-in's port (default 9400)
set -euo pipefail
cd "$(dirname "$0")/.."
display=${CYBENO_DISPLAY:-:99}
port=${CYBENO_PORT:-9400}
data=${XDG_CONFIG_HOME:-$HOME/.config}/cybeno-firebase

dotnet build src -v q -nologo
dotnet build stubs/mt5 -v q -nologo
dotnet build stubs/firebase -v q -nologo

# Accounts to sign in with: a plain one, a disabled one, and one with a TOTP second factor
# (codes: oathtool --totp -b JBSWY3DPEHPK3PXP) and two single-use backup codes.
mkdir -p "$data"
[ -f "$data/users.json" ] || cat > "$data/users.json" <<'JSON'
[
  {"email": "trader@example.com", "password": "trader-pass"},
  {"email": "frozen@example.com", "password": "frozen-pass", "disabled": true},
  {"email": "mfa@example.com", "password": "mfa-pass", "totp_secret": "JBSWY3DPEHPK3PXP",
   "backup_codes": ["ABCDEF-123456", "GHJKLM-654321"]}
]
JSON

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap exit INT TERM
Xvfb "$display" -screen 0 1400x1000x24 -nolisten tcp & pids+=($!)
stubs/firebase/bin/Debug/net10.0/firebasestub --port "$port" --data "$data" & pids+=($!)
stubs/mt5/start.sh & pids+=($!)
sleep 2

DISPLAY=$display CYBENO_EMULATOR_HOST=127.0.0.1:$port LD_LIBRARY_PATH=$PWD/stubs/user32 MONO_IOMAP=all \
    mono src/bin/Debug/net48/CybeNo.exe || true
# A language switch or a sign-out restarts the program as a new process: stay up while it runs.
while pgrep -f "net48/CybeNo.exe" >/dev/null; do sleep 1; done
