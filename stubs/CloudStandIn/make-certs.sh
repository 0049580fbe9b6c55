#!/usr/bin/env bash
# Stand-in set-up: makes a local CA and a certificate for the cloud hosts that the stand-in
# answers for, into certs/ (git-ignored), and makes Mono trust the CA for this user. Idempotent.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs
cd certs
if [ ! -f server.pfx ]; then
  # A name of its own: Mono's trust store keeps one CA for each name.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Cloud stand-in CA $(date +%s%N)" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=graph.microsoft.com" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:login.microsoftonline.com,DNS:graph.microsoft.com,DNS:outlook.office365.com\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt 2>/dev/null
  # Mono reads only the older PKCS#12 ciphers.
  openssl pkcs12 -export -inkey server.key -in server.crt -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out server.pfx
fi
cert-sync --user ca.crt >/dev/null
