#!/usr/bin/env bash
# Prepares this machine for the bucket stand-in (server.py), as root; running it again changes nothing.
# Makes a CA and a certificate for *.s3-eu-west-1.amazonaws.com on the first run (kept in
# /usr/local/share/launcher-s3, never committed), installs the CA where Mono trusts it (update-ca-certificates
# with ca-certificates-mono installed), and maps each bucket host named to 127.0.0.1 in /etc/hosts.
# Usage: setup.sh [BUCKET...]   (default: launcher-sample, the sample site's bucket.txt)
set -e
certs=/usr/local/share/launcher-s3
if [ ! -f $certs/server.pem ]; then
  mkdir -p $certs
  cd $certs
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Bucket stand-in CA" -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=*.s3-eu-west-1.amazonaws.com" -keyout server.key -out server.csr 2>/dev/null
  echo "subjectAltName=DNS:*.s3-eu-west-1.amazonaws.com" > server.ext
  openssl x509 -req -days 3650 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -extfile server.ext -out server.pem 2>/dev/null
  cp ca.crt /usr/local/share/ca-certificates/launcher-s3.crt
  update-ca-certificates >/dev/null
fi
for bucket in "${@:-launcher-sample}"; do
  host="$bucket.s3-eu-west-1.amazonaws.com"
  grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
