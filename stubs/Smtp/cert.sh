#!/bin/sh
# Stands in for the certificate of the club's mail server: makes (once) a self-signed certificate for the SMTP
# stand-in and makes Mono trust it for the current user (cert-sync --user; `certmgr -add -c Trust` is not enough).
# Usage: stubs/Smtp/cert.sh [host [dir]]   host = the HostMail setting (default 127.0.0.1), dir default /tmp/club-smtp
# Leaves <dir>/cert.crt, <dir>/cert.key and <dir>/cert.pfx (no password), the last one for Smtp.exe.
# Note: cert-sync --user makes the user's Mono trust store hold exactly this certificate (it drops others found there).
set -eu
HOST="${1:-127.0.0.1}"
DIR="${2:-/tmp/club-smtp}"
mkdir -p "$DIR"
case "$HOST" in
  *[!0-9.]*) SAN="DNS:$HOST,DNS:localhost,IP:127.0.0.1" ;;   # a host name
  *)         SAN="IP:$HOST,DNS:$HOST,DNS:localhost" ;;       # an IPv4 address: Mono's TLS client (btls) checks the
                                                             # host against DNS names only, hence DNS:$HOST too
esac
# Make a new certificate only when there is none yet for this host (so that reruns change nothing).
if [ ! -s "$DIR/cert.pfx" ] || [ "$(cat "$DIR/made-for" 2>/dev/null)" != "$HOST $SAN" ]; then
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 \
    -keyout "$DIR/cert.key" -out "$DIR/cert.crt" -subj "/CN=$HOST" \
    -addext "subjectAltName=$SAN" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  # Mono reads only the old PKCS#12 encryption (SHA1/3DES), not OpenSSL 3's default AES.
  openssl pkcs12 -export -in "$DIR/cert.crt" -inkey "$DIR/cert.key" -out "$DIR/cert.pfx" -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  echo "$HOST $SAN" > "$DIR/made-for"
  echo "cert.sh: made $DIR/cert.pfx for CN=$HOST ($SAN)"
fi
cert-sync --user "$DIR/cert.crt" >/dev/null
echo "cert.sh: Mono trusts $DIR/cert.crt for user $(id -un); certificate for Smtp.exe: $DIR/cert.pfx"
