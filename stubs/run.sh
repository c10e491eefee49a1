#!/usr/bin/env bash
# Runs PrisaNix on Linux against the stand-ins in stubs/: builds the app and the stand-ins, maps
# Win32 for Mono, makes a local CA and a certificate for league.example and prisanix.example,
# trusts it for Mono, points both names at this machine, starts the league stand-in, then runs
# PrisaNix.exe with the arguments given (--no-install, --tray, ...). Needs root (port 443,
# /etc/hosts, Mono's trust store) and an X display (run under xvfb-run -a).
# LEAGUE_CAP and LEAGUE_WARN (seconds) set the weekly cap and warning, so a cap can be reached in
# minutes. Put windows.json and the package it names in stubs/.run/updates to offer an update.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
work="$stubs/.run"
mkdir -p "$work/updates"

dotnet build "$root/PrisaNix.sln" -nologo -v quiet
mkdir -p "$stubs/game/PokeOne"
gcc -o "$stubs/game/PokeOne/PokeOne.exe" "$stubs/game/game.c" -lX11
"$stubs/win32/install.sh"

if [ ! -f "$work/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PrisaNix stand-in CA $(date +%s)" \
    -keyout "$work/ca.key" -out "$work/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=league.example" \
    -keyout "$work/server.key" -out "$work/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:league.example,DNS:prisanix.example\n' > "$work/san.ext"
  openssl x509 -req -in "$work/server.csr" -CA "$work/ca.crt" -CAkey "$work/ca.key" -CAcreateserial \
    -days 3650 -extfile "$work/san.ext" -out "$work/server.crt" 2>/dev/null
  cert-sync --quiet "$work/ca.crt"
fi
grep -q "league.example" /etc/hosts || echo "127.0.0.1 league.example prisanix.example" >> /etc/hosts

dotnet "$stubs/league/bin/Debug/net10.0/LeagueStub.dll" --urls "https://127.0.0.1:443" \
  --Kestrel:Certificates:Default:Path="$work/server.crt" --Kestrel:Certificates:Default:KeyPath="$work/server.key" \
  --players "$stubs/league/players.json" --data "$work/league-data.json" --updates "$work/updates" \
  --cap "${LEAGUE_CAP:-10800}" --warn "${LEAGUE_WARN:-900}" --Logging:LogLevel:Default=Warning > "$work/league.log" 2>&1 &
league=$!
trap 'kill $league 2>/dev/null' EXIT
for _ in $(seq 50); do
  curl -sf --cacert "$work/ca.crt" "https://league.example/api/poke.php?action=state" > /dev/null && break
  sleep 0.2
done

mono "$root/src/PrisaNix/bin/Debug/net48/PrisaNix.exe" "$@"
# An install or an update ends this copy and starts another; the league stays up while any runs.
while pgrep -f "PrisaNix.exe" > /dev/null; do sleep 2; done
