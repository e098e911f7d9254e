#!/usr/bin/env bash
# Starts the portals stand-in (servidor.py) on 127.0.0.1, port $1 (default 8088). On its first run
# it makes a test CA in ~/.config/ModuloSeguranca/portais/ and makes Mono trust it for this user
# (cert-sync --user). The program is pointed at the stand-in with
#   http_proxy=http://127.0.0.1:8088 https_proxy=http://127.0.0.1:8088
set -euo pipefail
pasta="$HOME/.config/ModuloSeguranca/portais"
mkdir -p "$pasta"
if [ ! -f "$pasta/ca.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$pasta/ca.key" -out "$pasta/ca.pem" -days 365 -subj "/CN=AC TESTE PORTAIS" 2>/dev/null
    cert-sync --user "$pasta/ca.pem" >/dev/null
fi
exec python3 "$(dirname "$0")/servidor.py" --ca "$pasta/ca.pem" --ca-chave "$pasta/ca.key" --porta "${1:-8088}"
