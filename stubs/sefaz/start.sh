#!/usr/bin/env bash
# Stand-in for the state tax office's (SEFAZ) Bloco X reception web service: builds the local
# SOAP endpoint and starts it in the background on 127.0.0.1:$BLOCOX_SEFAZ_PORT (default 18080).
# Safe to run twice: an endpoint already answering on the port is left as it is.
# BLOCOX_SEFAZ_DELAY: seconds a received file waits before it is processed (default 5).
set -euo pipefail
cd "$(dirname "$0")"
PORTA="${BLOCOX_SEFAZ_PORT:-18080}"
LOG="${BLOCOX_SEFAZ_LOG:-/var/tmp/blocox-sefaz.log}"

responde() { (exec 3<>"/dev/tcp/127.0.0.1/$PORTA") 2>/dev/null; }

if responde; then
  echo "SEFAZ stand-in já responde em 127.0.0.1:$PORTA"
  exit 0
fi
if ! SAIDA=$(dotnet build -c Release -nologo -v q SefazBlocoX.csproj 2>&1); then
  echo "$SAIDA" >&2
  exit 1
fi
BLOCOX_SEFAZ_PORT="$PORTA" BLOCOX_SEFAZ_DELAY="${BLOCOX_SEFAZ_DELAY:-5}" \
  nohup dotnet bin/Release/net10.0/SefazBlocoX.dll >>"$LOG" 2>&1 </dev/null &
PID=$!
for _ in $(seq 1 100); do
  if responde; then
    echo "SEFAZ stand-in iniciado em 127.0.0.1:$PORTA (pid $PID, log $LOG)"
    exit 0
  fi
  kill -0 "$PID" 2>/dev/null || break
  sleep 0.2
done
echo "SEFAZ stand-in não respondeu em 127.0.0.1:$PORTA; veja $LOG" >&2
exit 1
