#!/usr/bin/env bash
# Stand-in for the friend build's HTTPS release server, run as root: makes a local test CA and a
# certificate for updates.taiga.example with openssl, trusts the CA (ca-certificates-mono copies it
# into Mono's store), points updates.taiga.example at 127.0.0.1 in /etc/hosts, then serves FEED
# over HTTPS on port 443 with release_feed.py. The certificates stay in TLS_DIR for the next run.
set -euo pipefail
feed=${1:?usage: friend-feed-https.sh FEED [TLS_DIR]}
tls=${2:-$HOME/.taiga-test-tls}
mkdir -p "$tls"
if [ ! -f "$tls/feed.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Taiga local test CA" -keyout "$tls/ca.key" -out "$tls/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.taiga.example" -keyout "$tls/feed.key" -out "$tls/feed.csr"
  printf 'subjectAltName=DNS:updates.taiga.example\nextendedKeyUsage=serverAuth\n' > "$tls/feed.ext"
  openssl x509 -req -days 30 -in "$tls/feed.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial -extfile "$tls/feed.ext" -out "$tls/feed.crt"
  cp "$tls/ca.crt" /usr/local/share/ca-certificates/taiga-local-test-ca.crt
  update-ca-certificates
fi
grep -q ' updates\.taiga\.example$' /etc/hosts || echo '127.0.0.1 updates.taiga.example' >> /etc/hosts
exec python3 "$(dirname "$0")/release_feed.py" serve "$feed" --cert "$tls/feed.crt" --key "$tls/feed.key"
