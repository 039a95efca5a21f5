#!/usr/bin/env bash
# Starts the web stand-in (stubs/web/proxy.py): makes a throwaway certificate authority in
# $WEB_STUB_DIR (default: a new temp dir), lets Mono trust it (cert-sync --user, i.e. in the store
# under the current XDG_CONFIG_HOME), then runs the proxy on 127.0.0.1:${WEB_STUB_PORT:-0} in the
# foreground. It writes the port to $WEB_STUB_DIR/port; run the app with
# https_proxy=http://127.0.0.1:<port>.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${WEB_STUB_DIR:-$(mktemp -d)}
mkdir -p "$dir"
rm -f "$dir/port"
if [ ! -s "$dir/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/ca.key" -out "$dir/ca.crt" -days 30 \
        -subj "/CN=BelteVio web stand-in CA $(date +%s)" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl genrsa -out "$dir/leaf.key" 2048 2>/dev/null
fi
cert-sync --quiet --user "$dir/ca.crt" >/dev/null
exec python3 -B "$here/proxy.py" --dir "$dir" --port "${WEB_STUB_PORT:-0}"
